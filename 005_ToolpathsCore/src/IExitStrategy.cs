/*
 * Strategy contract that takes a toolpath's end point and end tangent plus a string-keyed
 * parameter dictionary. It returns either a departure point or a command list for a given holder
 * index.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace Toolpaths.Core
{
    public interface IExitStrategy
    {
        Point3d GetDeparturePoint(Point3d toolpathEndPoint, Vector3d toolpathEndTangent, Dictionary<string, object> parameters);
        List<ICommand> GenerateCommands(Point3d toolpathEndPoint, Vector3d toolpathEndTangent, Dictionary<string, object> parameters, int holderIndex);
    }
}
