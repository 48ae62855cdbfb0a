namespace Toolpaths.Core;

/// <summary>
/// Represents a command to control the spindle
/// </summary>
public class SetSpindleCommand : ICommand
{
    /// <summary>
    /// The spindle RPM (0 = off)
    /// </summary>
    public int Rpm { get; set; }

    /// <summary>
    /// IsOn and Rpm are independent, so IsOn true with Rpm 0 can be constructed; nothing here
    /// reconciles them.
    /// </summary>
    public bool IsOn { get; set; }

    /// <summary>
    /// Optional metadata about this operation
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// rpm defaults to 0, so SetSpindleCommand(true) yields an on command with no speed.
    /// </summary>
    public SetSpindleCommand(bool isOn, int rpm = 0, string description = "")
    {
        IsOn = isOn;
        Rpm = rpm;
        Description = description;
    }
}
