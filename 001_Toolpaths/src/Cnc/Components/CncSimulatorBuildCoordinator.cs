/*
 * Builds a SubtractiveVisualizer on a pool thread and records what it was built from.
 * CncSimulatorBuildKey captures the simulation data, stock, processor generation, stock bounds and
 * numeric settings, and compares them so a build can be matched against its inputs.
 * CncSimulatorWorker takes a key, a stock snapshot and a request generation, sets the program and
 * stock on a new visualizer, runs precomputation, and returns everything in a
 * CncSimulatorBuildResult. Cancellation is checked before work starts, passed through each
 * visualizer step, and checked again before a result is returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Geometry;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Components {
    /// <summary>
    /// Two keys are equal only if they hold the same data and stock objects by reference, equal
    /// generation ids and bounds, and each spacing setting within 1e-6. For example, PointSpacing
    /// 0.1 and 0.1000005 match.
    /// </summary>
    internal readonly struct CncSimulatorBuildKey : IEquatable<CncSimulatorBuildKey> {
        public CncSimulatorBuildKey(
            Core.CncSimulationData simulationData,
            GeometryBase stock,
            double pointSpacing,
            double fineStep,
            double snapshotDistance,
            double arcApproximation) {
            SimulationData = simulationData;
            Stock = stock;
            // Null simulation data yields generation 0 and a null stock yields BoundingBox.Empty,
            // so a key can still be built and compared.
            ProcessorGenerationId = simulationData?.ProcessorGenerationId ?? 0;
            // Bounds are read when the key is made, so if the same stock object later changes
            // shape, a new key differs from this one.
            StockBounds = stock?.GetBoundingBox(true) ?? BoundingBox.Empty;
            PointSpacing = pointSpacing;
            FineStep = fineStep;
            SnapshotDistance = snapshotDistance;
            ArcApproximation = arcApproximation;
        }

        public Core.CncSimulationData SimulationData { get; }
        public GeometryBase Stock { get; }
        public int ProcessorGenerationId { get; }
        public BoundingBox StockBounds { get; }
        public double PointSpacing { get; }
        public double FineStep { get; }
        public double SnapshotDistance { get; }
        public double ArcApproximation { get; }

        public bool Equals(CncSimulatorBuildKey other) {
            return ReferenceEquals(SimulationData, other.SimulationData) &&
                ReferenceEquals(Stock, other.Stock) &&
                ProcessorGenerationId == other.ProcessorGenerationId &&
                StockBounds.Equals(other.StockBounds) &&
                NearlyEqual(PointSpacing, other.PointSpacing) &&
                NearlyEqual(FineStep, other.FineStep) &&
                NearlyEqual(SnapshotDistance, other.SnapshotDistance) &&
                NearlyEqual(ArcApproximation, other.ArcApproximation);
        }

        public override bool Equals(object obj) {
            return obj is CncSimulatorBuildKey other && Equals(other);
        }

        /// <summary>
        /// Only the reference fields and the generation id are hashed. Leaving out the
        /// tolerance-compared doubles keeps nearly equal keys on the same hash.
        /// </summary>
        public override int GetHashCode() {
            int hash = SimulationData == null ? 0 : SimulationData.GetHashCode();
            hash = (hash * 397) ^ (Stock == null ? 0 : Stock.GetHashCode());
            hash = (hash * 397) ^ ProcessorGenerationId;
            return hash;
        }

        private static bool NearlyEqual(double first, double second) => Math.Abs(first - second) <= 1e-6;
    }

    /// <summary>
    /// Returns the built visualizer together with the key, stock snapshot and request generation
    /// that the build started with.
    /// </summary>
    internal sealed class CncSimulatorBuildResult {
        public CncSimulatorBuildResult(
            SubtractiveVisualizer visualizer,
            CncSimulatorBuildKey key,
            GeometryBase stock,
            int requestGeneration) {
            Visualizer = visualizer;
            Key = key;
            Stock = stock;
            RequestGeneration = requestGeneration;
        }

        public SubtractiveVisualizer Visualizer { get; }
        public CncSimulatorBuildKey Key { get; }
        public GeometryBase Stock { get; }
        public int RequestGeneration { get; }
    }

    /// <summary>
    /// One-shot build job; its fields are fixed at construction and only read by the pool thread.
    /// </summary>
    internal sealed class CncSimulatorWorker {
        private readonly CncSimulatorBuildKey _key;
        private readonly GeometryBase _stockSnapshot;
        private readonly int _requestGeneration;

        public CncSimulatorWorker(
            CncSimulatorBuildKey key,
            GeometryBase stockSnapshot,
            int requestGeneration) {
            _key = key;
            _stockSnapshot = stockSnapshot;
            _requestGeneration = requestGeneration;
        }

        public Task<CncSimulatorBuildResult> RunAsync(CancellationToken cancellationToken) {
            // Passing the token to Task.Run makes a cancel before start produce a canceled task
            // without calling Build.
            return Task.Run(() => Build(cancellationToken), cancellationToken);
        }

        private CncSimulatorBuildResult Build(CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            SubtractiveVisualizer visualizer = new SubtractiveVisualizer();
            // The division count is derived from the snapshot and PointSpacing before either
            // overload runs.
            int divisionsX = SubtractiveVisualizer.AutoDetermineDivisionsX(_stockSnapshot, _key.PointSpacing);

            // Mesh and Brep need separate overload calls with the same settings; any other stock
            // type throws, which faults the task.
            if (_stockSnapshot is Mesh stockMesh) {
                visualizer.SetProgramAndStock(
                    _key.SimulationData.Program,
                    _key.SimulationData.ToolLibrary,
                    stockMesh,
                    _key.PointSpacing,
                    divisionsX,
                    _key.SnapshotDistance,
                    _key.ArcApproximation,
                    cancellationToken);
            } else if (_stockSnapshot is Brep stockBrep) {
                visualizer.SetProgramAndStock(
                    _key.SimulationData.Program,
                    _key.SimulationData.ToolLibrary,
                    stockBrep,
                    _key.PointSpacing,
                    divisionsX,
                    _key.SnapshotDistance,
                    _key.ArcApproximation,
                    cancellationToken);
            } else {
                throw new InvalidOperationException("Stock must be a Brep or a Mesh.");
            }

            // FineStep is used only in precomputation, which runs after the program and stock are
            // set.
            visualizer.RunPrecomputation(_key.FineStep, cancellationToken);
            // This last check keeps a cancel that arrives during precomputation from returning a
            // result.
            cancellationToken.ThrowIfCancellationRequested();
            return new CncSimulatorBuildResult(visualizer, _key, _stockSnapshot, _requestGeneration);
        }
    }
}
