/*
 * Strategy contract that takes a toolpath's start point and start tangent plus a string-keyed
 * parameter dictionary. It returns either an entry point or a command list for a given holder
 * index.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace Toolpaths.Core
{
    public interface IEntryStrategy
    {
        Point3d GetEntryPoint(Point3d toolpathStartPoint, Vector3d toolpathStartTangent, Dictionary<string, object> parameters);
        List<ICommand> GenerateCommands(Point3d toolpathStartPoint, Vector3d toolpathStartTangent, Dictionary<string, object> parameters, int holderIndex);
    }
}
