/*
 * Holds an ordered list of commands for one toolpath, together with error and warning messages,
 * its type and timing values; AddCommand and AddCommands append to the end in call order.
 */
using System.Collections.Generic;
using Toolpaths.Core;

namespace Toolpaths.Core
{
    public class Program
    {
        public List<ICommand> Commands { get;  }
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();        
        public ToolpathType Type { get; set; }
        public double TotalTime { get; set; }
        public double Duration { get; set; }


        public Program()
        {            
            Commands = new List<ICommand>();
        }

        public void AddCommand(ICommand command)
        {
            Commands.Add(command);
        }

        public void AddCommands(IEnumerable<ICommand> commands)
        {
            // AddRange throws on a null sequence.
            Commands.AddRange(commands);
        }
    }
}
