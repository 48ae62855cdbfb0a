/*
 * Background work unit: the component duplicates a template per solution, reads inputs with
 * GetData, runs DoWork off the UI thread, then writes outputs with SetData.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;

namespace Toolpaths.Core;

public abstract class WorkerInstance<T> where T : GH_Component
{
    public T Parent { get; set; } = null!;
    public CancellationToken CancellationToken { get; }
    public string Id { get; set; }

    protected WorkerInstance(
        T parent,
        string id,
        CancellationToken cancellationToken)
    {
        Parent = parent;
        Id = id;
        CancellationToken = cancellationToken;
    }

    public virtual void SetData(IGH_DataAccess da)
    { }

    public abstract WorkerInstance<T> Duplicate(string id, CancellationToken cancellationToken);

    /// <summary>
    /// Implementations report a message and value through reportProgress and call done once results
    /// are ready for SetData.
    /// </summary>
    public abstract Task DoWork(Action<string, double> reportProgress, Action done);
    public abstract void GetData(IGH_DataAccess da, GH_ComponentParamServer parameters);
}
