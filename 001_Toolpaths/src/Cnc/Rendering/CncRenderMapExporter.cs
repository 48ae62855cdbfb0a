/*
 * Bakes a CNC simulation into three float32 OpenEXR maps and a JSON sidecar. The maps are a
 * normalized depth map of the machined stock top, an anisotropy map of swirl direction around each
 * cutter stamp, and a scratch-noise map. Export validates inputs, sizes a pixel grid from the
 * stock bounding box, and seeds heights from the stock: ray casts for a mesh, a flat top
 * otherwise. It then walks the program's commands, discretizing each toolpath and stamping the
 * active tool profile along it into three shared float arrays. A stamp lowers heights only where
 * it cuts deeper, and it writes anisotropy and scratch at those pixels too. The maps are written
 * through OpenExrFloatWriter only after rasterizing finishes, with rows flipped so the first file
 * row is yMax.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Geometry;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Rendering
{
    /// <summary>Writes high-resolution stock-surface maps suitable for direct VRay displacement.</summary>
    internal static class CncRenderMapExporter
    {
        private const double TwoPi = Math.PI * 2.0;
        /// <summary>
        /// Sigma of the 3-tap blur on the scratch map; at 0.2 pixel the side weight is exp(-12.5),
        /// about 3.7e-6, so the blur barely changes the values.
        /// </summary>
        private const double ScratchBlurSigmaPixels = 0.2;
        /// <summary>
        /// A stamp counts as removing material only when it lowers a height by more than this, so
        /// re-stamping the same depth keeps the anisotropy and scratch written by the earlier
        /// stamp.
        /// </summary>
        private const float RemovalTolerance = 1e-5f;
        /// <summary>
        /// Runs the whole pipeline and returns the given paths with the grid size and stock bounds;
        /// cancellation is checked throughout, and any failure while writing removes all four
        /// outputs before rethrowing.
        /// </summary>
        public static CncRenderMapExportResult Export(
            CncSimulationData simulationData,
            double pointSpacing,
            double fineStep,
            double arcApproximation,
            double scratchSpacing,
            double scratchWidth,
            int scratchSupersampling,
            int scratchNoiseSeed,
            string depthFilePath,
            string anisotropyFilePath,
            string scratchFilePath,
            string metadataFilePath,
            CancellationToken cancellationToken)
        {
            ValidateInputs(simulationData, pointSpacing, scratchSpacing, scratchWidth, scratchSupersampling, depthFilePath, anisotropyFilePath, scratchFilePath, metadataFilePath);

            var stock = simulationData.Stock;
            var bounds = stock.GetBoundingBox(true);
            double stockWidth = bounds.Max.X - bounds.Min.X;
            double stockDepth = bounds.Max.Y - bounds.Min.Y;
            double zRange = bounds.Max.Z - bounds.Min.Z;
            // Each axis needs real extent: X and Y set the grid, and the Z range is the divisor in
            // depth normalization.
            if (!bounds.IsValid || stockWidth <= 1e-12 || stockDepth <= 1e-12 || zRange <= 1e-12)
                throw new InvalidOperationException("The CNC stock must have valid, non-zero XYZ bounds.");

            // One sample per pointSpacing with both edges included: a 100-wide stock at spacing
            // 0.1 gives round(1000) + 1 = 1001 columns; in a checked context an out-of-range
            // conversion or sum throws instead of wrapping.
            int width = checked((int)Math.Round(stockWidth / pointSpacing) + 1);
            int height = checked((int)Math.Round(stockDepth / pointSpacing) + 1);
            if (width < 2 || height < 2)
                throw new InvalidOperationException("Point spacing produces an invalid render-map resolution.");

            // The product is taken in long so the int.MaxValue limit can be tested before the
            // single-dimension arrays are allocated.
            long pixelCount = checked((long)width * height);
            if (pixelCount > int.MaxValue)
                throw new InvalidOperationException("The requested render map exceeds the maximum supported pixel count.");

            int pixels = (int)pixelCount;
            // Pixel pitch is recomputed from the rounded counts so the first and last columns land
            // exactly on the bounds; 100.04 wide at 0.1 gives 1001 columns and a step of 0.10004.
            double stepX = stockWidth / (width - 1);
            double stepY = stockDepth / (height - 1);
            var surfaceHeights = new float[pixels];
            var anisotropyValues = new float[pixels];
            var scratchValues = new float[pixels];
            // Scratch pixels start at 0.5 and keep it wherever no stamp removes material;
            // anisotropy stays at the array default of 0 there.
            for (int i = 0; i < scratchValues.Length; i++)
                scratchValues[i] = 0.5f;

            // Heights must be seeded before rasterizing, because every stamp compares its cut
            // against the current height.
            InitializeStockHeights(stock, bounds, width, height, stepX, stepY, surfaceHeights, cancellationToken);
            RasterizeProgram(simulationData.Program, simulationData.ToolLibrary, bounds, width, height, stepX, stepY, fineStep, arcApproximation, scratchSpacing, scratchWidth, scratchSupersampling, scratchNoiseSeed, surfaceHeights, anisotropyValues, scratchValues, cancellationToken);

            // Depth is mapped to 0..1 over the stock Z range and clamped; with zMin 0 and zMax 20,
            // a surface at 15 writes 0.75.
            float minimumZ = (float)bounds.Min.Z;
            float inverseZRange = (float)(1.0 / zRange);
            // Maps are written one after another with metadata last, so the sidecar is only
            // produced once all three maps exist.
            try
            {
                WriteMap(depthFilePath, width, height, surfaceHeights, value => Math.Max(0f, Math.Min(1f, (value - minimumZ) * inverseZRange)), cancellationToken);
                WriteMap(anisotropyFilePath, width, height, anisotropyValues, value => value, cancellationToken);
                WriteGaussianBlurredMap(scratchFilePath, width, height, scratchValues, ScratchBlurSigmaPixels, cancellationToken);
                WriteMetadata(metadataFilePath, depthFilePath, anisotropyFilePath, scratchFilePath, width, height, stepX, stepY, bounds, pointSpacing, fineStep, arcApproximation, scratchSpacing, scratchWidth, scratchSupersampling, scratchNoiseSeed);
            }
            catch
            {
                // Any file at each of the four paths is deleted so a partial set is not left
                // behind; the original exception is then rethrown.
                DeleteExportFile(depthFilePath);
                DeleteExportFile(anisotropyFilePath);
                DeleteExportFile(scratchFilePath);
                DeleteExportFile(metadataFilePath);
                throw;
            }

            return new CncRenderMapExportResult
            {
                DepthFilePath = depthFilePath,
                AnisotropyFilePath = anisotropyFilePath,
                ScratchFilePath = scratchFilePath,
                MetadataFilePath = metadataFilePath,
                Width = width,
                Height = height,
                StockBounds = bounds
            };
        }

        /// <summary>
        /// Rejects a missing program, command list or stock; spacings and widths at or below 1e-6,
        /// NaN or infinite; supersampling outside 1..16; and blank output paths. fineStep and
        /// arcApproximation are not checked here, because the rasterizer substitutes defaults for
        /// values at or below 1e-6.
        /// </summary>
        private static void ValidateInputs(CncSimulationData simulationData, double pointSpacing, double scratchSpacing, double scratchWidth, int scratchSupersampling, string depthFilePath, string anisotropyFilePath, string scratchFilePath, string metadataFilePath)
        {
            if (simulationData?.Program?.Commands == null)
                throw new ArgumentException("Valid CNC Processor simulation data is required.", nameof(simulationData));
            if (simulationData.Stock == null)
                throw new ArgumentException("CNC Processor data must contain stock geometry.", nameof(simulationData));
            if (pointSpacing <= 1e-6 || double.IsNaN(pointSpacing) || double.IsInfinity(pointSpacing))
                throw new ArgumentOutOfRangeException(nameof(pointSpacing), "Point spacing must be positive.");
            if (scratchSpacing <= 1e-6 || double.IsNaN(scratchSpacing) || double.IsInfinity(scratchSpacing))
                throw new ArgumentOutOfRangeException(nameof(scratchSpacing), "Scratch spacing must be positive.");
            if (scratchWidth <= 1e-6 || double.IsNaN(scratchWidth) || double.IsInfinity(scratchWidth))
                throw new ArgumentOutOfRangeException(nameof(scratchWidth), "Scratch width must be positive.");
            if (scratchSupersampling < 1 || scratchSupersampling > 16)
                throw new ArgumentOutOfRangeException(nameof(scratchSupersampling), "Scratch supersampling must be between 1 and 16 samples per axis.");
            if (string.IsNullOrWhiteSpace(depthFilePath)) throw new ArgumentException("A depth EXR path is required.", nameof(depthFilePath));
            if (string.IsNullOrWhiteSpace(anisotropyFilePath)) throw new ArgumentException("An anisotropy EXR path is required.", nameof(anisotropyFilePath));
            if (string.IsNullOrWhiteSpace(scratchFilePath)) throw new ArgumentException("A scratch EXR path is required.", nameof(scratchFilePath));
            if (string.IsNullOrWhiteSpace(metadataFilePath)) throw new ArgumentException("A metadata path is required.", nameof(metadataFilePath));
        }


        /// <summary>
        /// For a mesh stock, casts a ray straight down at every grid point and stores the Z of the
        /// hit point, or the bottom of the bounds on a miss; any other geometry is treated as a
        /// flat block at the top of its bounds.
        /// </summary>
        private static void InitializeStockHeights(GeometryBase stock, BoundingBox bounds, int width, int height, double stepX, double stepY, float[] surfaceHeights, CancellationToken cancellationToken)
        {
            if (stock is Mesh stockMesh)
            {
                var options = new ParallelOptions { CancellationToken = cancellationToken };
                // The ray origin sits above the top by at least one unit, or by the Z extent if
                // that is larger, so the mesh lies wholly below it.
                double rayStartZ = bounds.Max.Z + Math.Max(1.0, bounds.Max.Z - bounds.Min.Z);
                // Rows run in parallel; each writes only its own slice of the height array, so the
                // iterations need no locking.
                Parallel.For(0, height, options, y =>
                {
                    double sampleY = bounds.Min.Y + y * stepY;
                    int rowOffset = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        options.CancellationToken.ThrowIfCancellationRequested();
                        double sampleX = bounds.Min.X + x * stepX;
                        var ray = new Ray3d(new Point3d(sampleX, sampleY, rayStartZ), -Vector3d.ZAxis);
                        double parameter = Rhino.Geometry.Intersect.Intersection.MeshRay(stockMesh, ray);
                        // A negative parameter means no hit, so that grid point counts as cut
                        // through to the stock bottom.
                        surfaceHeights[rowOffset + x] = parameter >= 0.0 ? (float)ray.PointAt(parameter).Z : (float)bounds.Min.Z;
                    }
                });
                return;
            }

            float top = (float)bounds.Max.Z;
            for (int i = 0; i < surfaceHeights.Length; i++)
            {
                // Cancellation is checked once every 262144 (2^18) elements to keep the fill loop
                // cheap.
                if (((i) & 0x3FFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                surfaceHeights[i] = top;
            }
        }

        /// <summary>
        /// Walks commands in order, tracking the active tool from tool changes, and turns each
        /// toolpath curve into a polyline whose segments are stamped in sequence. The stamp index
        /// and XY travel persist across all segments and commands, so scratch seeds and phase run
        /// on continuously through the whole program.
        /// </summary>
        private static void RasterizeProgram(Program program, ToolLibrary toolLibrary, BoundingBox bounds, int width, int height, double stepX, double stepY, double fineStep, double arcApproximation, double scratchSpacing, double scratchWidth, int scratchSupersampling, int scratchNoiseSeed, float[] surfaceHeights, float[] anisotropyValues, float[] scratchValues, CancellationToken cancellationToken)
        {
            // Starts at 4.0 and is reassigned from each toolpath's ToolDiameter parameter, with
            // the previous value passed as the default.
            double fallbackDiameter = 4.0;
            int activeToolNumber = 0;
            // A missing or non-positive arc approximation falls back to a 0.1 step.
            double arcStep = arcApproximation > 1e-6 ? arcApproximation : 0.1;
            double scratchTravel = 0.0;
            int scratchStampIndex = 0;

            foreach (var command in program.Commands)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (command is ToolChangeCommand toolChange)
                {
                    activeToolNumber = toolChange.ToolNumber;
                    continue;
                }

                // Any other command type, and toolpaths without geometry, add nothing to the maps.
                if (!(command is ToolpathCommand toolpathCommand) || toolpathCommand.Geometry == null)
                    continue;

                fallbackDiameter = BuilderUtils.GetValue((Dictionary<string, object>)toolpathCommand.Parameters, "ToolDiameter", fallbackDiameter);
                ResolveToolProfile(toolLibrary, activeToolNumber, fallbackDiameter, out double diameter, out double tipDiameter, out double taperAngle);

                // Arcs use the arc step as is and other curves cap it at 0.5: with
                // arcApproximation 2.0 an arc is split every 2.0 and a line every 0.5.
                double geometryStep = toolpathCommand.Geometry is ArcCurve
                    ? arcStep
                    : Math.Min(arcStep, 0.5);

                var points = ToolpathProcessor.DiscretizeCurve(toolpathCommand.Geometry, geometryStep);
                // At least two points are needed to form a segment.
                if (points == null || points.Length < 2)
                    continue;

                for (int segmentIndex = 0; segmentIndex < points.Length - 1; segmentIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Diameters become radii here; consecutive segments share an endpoint, so each
                    // interior polyline point is stamped once by each segment.
                    RasterizeSegment(points[segmentIndex], points[segmentIndex + 1], diameter * 0.5, tipDiameter * 0.5, taperAngle, bounds, width, height, stepX, stepY, fineStep, scratchSpacing, scratchWidth, scratchSupersampling, scratchNoiseSeed, ref scratchStampIndex, ref scratchTravel, surfaceHeights, anisotropyValues, scratchValues, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Starts from a cylinder of the fallback diameter, then lets the library entry for the
        /// tool number override it; without a library or a matching entry the fallback is used
        /// unchanged.
        /// </summary>
        private static void ResolveToolProfile(ToolLibrary toolLibrary, int toolNumber, double fallbackDiameter, out double diameter, out double tipDiameter, out double taperAngle)
        {
            diameter = fallbackDiameter;
            tipDiameter = fallbackDiameter;
            taperAngle = 0.0;

            if (toolLibrary?.Tools == null || !toolLibrary.Tools.TryGetValue(toolNumber, out var toolData))
                return;

            // A non-positive library diameter is ignored in favour of the fallback.
            if (toolData.Diameter > 1e-6)
                diameter = toolData.Diameter;

            // A cylindrical tool has no taper angle. A positive angle selects the
            // truncated-cone profile; Tip Diameter is measured at that lower tip.
            bool hasTaper = toolData.TaperAngle > 1e-6 && toolData.TaperAngle < 89.999999 && toolData.TipDiameter >= 0.0 && toolData.TipDiameter < diameter - 1e-6;
            // The cone is kept only for an angle strictly between 0 and 90 degrees and a tip
            // narrower than the body; for example, diameter 6, tip 2 and angle 30 keeps it, while
            // tip 6 falls back to a cylinder.
            if (hasTaper)
            {
                tipDiameter = toolData.TipDiameter;
                taperAngle = toolData.TaperAngle;
            }
            else
            {
                tipDiameter = diameter;
            }
        }

        /// <summary>
        /// Interpolates XY and Z linearly between the endpoints and stamps the cutter at evenly
        /// spaced points, both ends included. The ref stamp index gives every stamp its own seed,
        /// and the ref travel accumulates XY distance so scratch phase keeps advancing from segment
        /// to segment.
        /// </summary>
        private static void RasterizeSegment(Point3d start, Point3d end, double radius, double tipRadius, double taperAngle, BoundingBox bounds, int width, int height, double stepX, double stepY, double fineStep, double scratchSpacing, double scratchWidth, int scratchSupersampling, int scratchNoiseSeed, ref int scratchStampIndex, ref double scratchTravel, float[] surfaceHeights, float[] anisotropyValues, float[] scratchValues, CancellationToken cancellationToken)
        {
            // Invalid points or a zero radius stamp nothing and do not advance the stamp index or
            // the travel.
            if (!start.IsValid || !end.IsValid || radius <= 1e-9)
                return;

            double length = start.DistanceTo(end);
            // Without a positive fineStep, stamps fall one pixel pitch apart, with a floor of
            // 0.001.
            double step = fineStep > 1e-6 ? fineStep : Math.Max(Math.Min(stepX, stepY), 1e-3);
            // The step count rounds up so the spacing never exceeds step: length 1.0 at step 0.3
            // gives 4 steps and 5 stamps at t = 0, 0.25, 0.5, 0.75 and 1; a zero-length segment
            // gets a single stamp.
            int steps = length <= 1e-9 ? 0 : Math.Max(1, (int)Math.Ceiling(length / step));
            // Scratch phase follows horizontal travel only, so a straight vertical move adds no
            // phase.
            double dxArcLength = Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y));
            double startTravel = scratchTravel;

            for (int i = 0; i <= steps; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double t = steps == 0 ? 0.0 : i / (double)steps;
                double x = start.X + (end.X - start.X) * t;
                double y = start.Y + (end.Y - start.Y) * t;
                float cutHeight = (float)(start.Z + (end.Z - start.Z) * t);
                int stampSeed = DeriveStampSeed(scratchNoiseSeed, scratchStampIndex++);
                ApplyCutter(x, y, cutHeight, radius, tipRadius, taperAngle, bounds, width, height, stepX, stepY, scratchSpacing, scratchWidth, scratchSupersampling, stampSeed, startTravel + dxArcLength * t, surfaceHeights, anisotropyValues, scratchValues);
            }

            scratchTravel += dxArcLength;
        }

        /// <summary>
        /// Stamps one cutter position into the grid. It scans the columns of the cutter's bounding
        /// square and, for each column, only the rows inside the circle, and it computes the tool's
        /// bottom height at each pixel. Where that height is lower than the stored one by more than
        /// RemovalTolerance, it lowers the height and rewrites anisotropy and scratch for that
        /// pixel.
        /// </summary>
        private static void ApplyCutter(double centerX, double centerY, float cutHeight, double radius, double tipRadius, double taperAngle, BoundingBox bounds, int width, int height, double stepX, double stepY, double scratchSpacing, double scratchWidth, int scratchSupersampling, int scratchStampSeed, double scratchPhaseDistance, float[] surfaceHeights, float[] anisotropyValues, float[] scratchValues)
        {
            double radiusSquared = radius * radius;
            // Repeats the taper test from ResolveToolProfile, so a degenerate angle or tip is
            // stamped as a flat-bottomed cylinder.
            bool cylindricalProfile = !(taperAngle > 1e-6 && taperAngle < 89.999999 && tipRadius < radius - 1e-6);
            double tipRadiusSquared = tipRadius * tipRadius;
            double tanTaper = cylindricalProfile ? 0.0 : Math.Tan(taperAngle * Math.PI / 180.0);
            // The tool never cuts below the stock bottom.
            float minimumIntersectionZ = Math.Max(cutHeight, (float)bounds.Min.Z);

            // Floor and Ceiling widen the column range outward; columns outside the circle are
            // dropped by the dx check below.
            int minX = Math.Max(0, (int)Math.Floor((centerX - radius - bounds.Min.X) / stepX));
            int maxX = Math.Min(width - 1, (int)Math.Ceiling((centerX + radius - bounds.Min.X) / stepX));
            for (int x = minX; x <= maxX; x++)
            {
                double sampleX = bounds.Min.X + x * stepX;
                double dx = sampleX - centerX;
                double dxSquared = dx * dx;
                if (dxSquared > radiusSquared) continue;

                double halfChord = Math.Sqrt(radiusSquared - dxSquared);
                // Rows with |dy| <= halfChord lie inside the circle at this column, and
                // Ceiling/Floor keep the row range within it.
                int minY = Math.Max(0, (int)Math.Ceiling((centerY - halfChord - bounds.Min.Y) / stepY));
                int maxY = Math.Min(height - 1, (int)Math.Floor((centerY + halfChord - bounds.Min.Y) / stepY));

                for (int y = minY; y <= maxY; y++)
                {
                    double sampleY = bounds.Min.Y + y * stepY;
                    double dy = sampleY - centerY;
                    double rSquared = dxSquared + dy * dy;
                    float intersectionZ = minimumIntersectionZ;
                    // Beyond the tip radius the bottom rises by (r - tipRadius) / tan(angle): tip
                    // radius 1, r = 2 and a 45 degree taper put the bottom 1 unit above cutHeight.
                    if (!cylindricalProfile && rSquared > tipRadiusSquared)
                    {
                        double r = Math.Sqrt(rSquared);
                        double relief = (r - tipRadius) / tanTaper;
                        intersectionZ = (float)Math.Max(bounds.Min.Z, cutHeight + relief);
                    }

                    int index = y * width + x;
                    float previousHeight = surfaceHeights[index];
                    // Only pixels this stamp deepens are updated, so shallower passes leave
                    // earlier texture in place.
                    if (intersectionZ >= previousHeight - RemovalTolerance) continue;

                    surfaceHeights[index] = intersectionZ;

                    // At the exact centre the angle is undefined, so the midpoint 0.5 is stored.
                    if (rSquared <= 1e-18)
                    {
                        anisotropyValues[index] = 0.5f;
                    }
                    else
                    {
                        // Radial swirl about the cutter centre.
                        double localAngle = Math.Atan2(dy, dx);
                        // The angle becomes a fraction of a turn offset by a quarter turn, wrapped
                        // into 0..1 and smoothstepped: a pixel directly +X of the centre gives
                        // -0.25, wraps to 0.75 and stores 0.84375; one directly +Y gives 0.5.
                        double rawGradient = (-localAngle - Math.PI * 0.5) / TwoPi;
                        rawGradient -= Math.Floor(rawGradient);
                        anisotropyValues[index] = (float)(rawGradient * rawGradient * (3.0 - 2.0 * rawGradient));
                    }

                    // dx and dy are relative to the cutter centre, so the scratch pattern is polar
                    // around the cutter.
                    scratchValues[index] = ComputeSupersampledScratchValue(dx, dy, radius, scratchPhaseDistance, scratchSpacing, scratchWidth, stepX, stepY, scratchSupersampling, scratchStampSeed);
                }
            }
        }

        /// <summary>
        /// Averages the scratch value over an N by N grid of sub-pixel points centred on the pixel;
        /// with N = 1 it takes a single sample at the pixel centre.
        /// </summary>
        private static float ComputeSupersampledScratchValue(double dx, double dy, double cutterRadius, double phaseDistance, double spacing, double lineWidth, double pixelSpacingX, double pixelSpacingY, int samplesPerAxis, int stampSeed)
        {
            if (samplesPerAxis <= 1)
                return ComputeScratchValue(dx, dy, cutterRadius, phaseDistance, spacing, lineWidth, Math.Min(pixelSpacingX, pixelSpacingY), stampSeed);

            // The sub-sample pitch is passed as the minimum line width, so supersampled lines may
            // be finer than one pixel.
            double sampleSpacing = Math.Min(pixelSpacingX, pixelSpacingY) / samplesPerAxis;
            double inverseSamples = 1.0 / samplesPerAxis;
            double total = 0.0;
            for (int yy = 0; yy < samplesPerAxis; yy++)
            {
                // Sub-sample offsets sit at cell centres: with 4 per axis they are -0.375, -0.125,
                // 0.125 and 0.375 of the pixel pitch.
                double subOffsetY = ((yy + 0.5) * inverseSamples - 0.5) * pixelSpacingY;
                double sampleDy = dy + subOffsetY;
                for (int xx = 0; xx < samplesPerAxis; xx++)
                {
                    double subOffsetX = ((xx + 0.5) * inverseSamples - 0.5) * pixelSpacingX;
                    double sampleDx = dx + subOffsetX;
                    total += ComputeScratchValue(sampleDx, sampleDy, cutterRadius, phaseDistance, spacing, lineWidth, sampleSpacing, stampSeed);
                }
            }

            return (float)(total / (samplesPerAxis * samplesPerAxis));
        }

        /// <summary>
        /// Builds broken concentric arcs. The radial coordinate is the distance from the cutter
        /// centre plus the travel phase, measured in line widths, and the angle is split into
        /// cells. Polar value noise over those two coordinates gives a value that is remapped into
        /// 0.03..0.97.
        /// </summary>
        private static float ComputeScratchValue(double dx, double dy, double cutterRadius, double phaseOffset, double spacing, double lineWidth, double pixelSpacing, int stampSeed)
        {
            double localRadius = Math.Sqrt(dx * dx + dy * dy);
            // Adding travel shifts the rings from stamp to stamp, so successive stamps do not lay
            // down identical rings.
            double arcLengthPhase = localRadius + phaseOffset;

            // Keep lines and their spacing at least one pixel wide.
            double effectiveLineWidth = Math.Max(lineWidth, pixelSpacing);
            double minimumResolvableSpacing = Math.Max(spacing, pixelSpacing);
            // The angular cell count follows the cutter circumference.
            int angularCells = Math.Max(4, Math.Min(4096, (int)Math.Ceiling(TwoPi * cutterRadius / minimumResolvableSpacing)));
            double localAngle = Math.Atan2(dy, dx) / TwoPi;

            // A per-stamp angular offset decorrelates every cutter stamp.
            localAngle += HashToUnit(stampSeed, long.MinValue, -1);
            // Wraps the angle back into 0..1 turns after the offset.
            localAngle -= Math.Floor(localAngle);

            double coherentNoise = PolarValueNoise(arcLengthPhase / effectiveLineWidth, localAngle, angularCells, stampSeed);

            // Map the noise into the range 0.03..0.97.
            return (float)(0.03 + coherentNoise * (1.0 - 2.0 * 0.03));
        }

        /// <summary>
        /// Value noise on a radial by angular lattice: the four surrounding corners are hashed and
        /// blended with quintic fades. The angular index wraps modulo angularCells, so the last
        /// cell blends into cell 0 and the pattern has no seam where the angle wraps; the radial
        /// axis does not wrap.
        /// </summary>
        private static double PolarValueNoise(double radialCoordinate, double angleTurns, int angularCells, int seed)
        {
            long radialCell = (long)Math.Floor(radialCoordinate);
            double radialFraction = radialCoordinate - radialCell;
            double angularCoordinate = angleTurns * angularCells;
            int angularCell = (int)Math.Floor(angularCoordinate);
            double angularFraction = angularCoordinate - angularCell;
            int nextAngularCell = angularCell + 1;
            // Only the cell indices are folded, after the fraction is taken; with 377 cells, cell
            // 376 pairs with cell 0.
            angularCell %= angularCells;
            nextAngularCell %= angularCells;

            double a0 = HashToUnit(seed, radialCell, angularCell);
            double a1 = HashToUnit(seed, radialCell, nextAngularCell);
            double b0 = HashToUnit(seed, radialCell + 1, angularCell);
            double b1 = HashToUnit(seed, radialCell + 1, nextAngularCell);
            double smoothRadial = QuinticFade(radialFraction);
            double smoothAngular = QuinticFade(angularFraction);
            double low = a0 + (b0 - a0) * smoothRadial;
            double high = a1 + (b1 - a1) * smoothRadial;
            return low + (high - low) * smoothAngular;
        }

        /// <summary>
        /// Evaluates 6t^5 - 15t^4 + 10t^3, which maps 0..1 onto 0..1 with zero first and second
        /// derivatives at both ends, so blends show no creases at cell borders.
        /// </summary>
        private static double QuinticFade(double value)
        {
            return value * value * value * (value * (value * 6.0 - 15.0) + 10.0);
        }

        /// <summary>
        /// Mixes the base seed with the stamp index through an integer hash so consecutive stamps
        /// get unrelated seeds; the same base seed and stamp order always reproduce the same seeds.
        /// </summary>
        private static int DeriveStampSeed(int baseSeed, int stampIndex)
        {
            uint hash = unchecked((uint)(baseSeed ^ (stampIndex * unchecked((int)0x9E3779B9))));
            hash ^= hash >> 16;
            hash *= 0x7feb352d;
            hash ^= hash >> 15;
            hash *= 0x846ca68b;
            hash ^= hash >> 16;
            return unchecked((int)hash);
        }

        /// <summary>
        /// Folds the seed, both 32-bit halves of the radial cell and the angular cell into one
        /// 32-bit value, scrambles it, and divides by uint.MaxValue to give a value in 0..1
        /// inclusive.
        /// </summary>
        private static double HashToUnit(int seed, long radialCell, int angularCell)
        {
            // unchecked lets the multiplications and casts wrap even if the project builds in
            // checked mode.
            unchecked
            {
                uint hash = (uint)seed;
                hash ^= (uint)radialCell * 0x9e3779b9;
                hash ^= (uint)(radialCell >> 32) * 0x85ebca6b;
                hash ^= (uint)(angularCell * 0xc2b2ae35);
                hash ^= hash >> 16;
                hash *= 0x7feb352d;
                hash ^= hash >> 15;
                hash *= 0x846ca68b;
                hash ^= hash >> 16;
                return hash / (double)uint.MaxValue;
            }
        }

        /// <summary>
        /// Streams the array through the converter into an EXR, producing each file row on demand.
        /// </summary>
        private static void WriteMap(string filePath, int width, int height, float[] values, Func<float, float> convert, CancellationToken cancellationToken)
        {
            OpenExrFloatWriter.Write(filePath, width, height, (fileRow, scanline) =>
            {
                // Reverse row order: scanline 0 is image top 'v=1' and represents ymax.
                int sourceRow = height - 1 - fileRow;
                int sourceOffset = sourceRow * width;
                for (int x = 0; x < width; x++)
                    scanline[x] = convert(values[sourceOffset + x]);
            }, cancellationToken);
        }


        /// <summary>
        /// Keeps only three horizontally blurred rows in memory. The writer asks for file rows top
        /// down, which are source rows from height - 1 downward, so each callback blends the three
        /// current rows vertically, rotates the buffers, and refills the freed one with the next
        /// row below.
        /// </summary>
        private static void WriteGaussianBlurredMap(string filePath, int width, int height, float[] values, double sigmaPixels, CancellationToken cancellationToken)
        {
            // Separable normalized 3-tap Gaussian blur with clamped edges, written in flipped row order.
            double sideWeightUnnormalized = Math.Exp(-0.5 / (sigmaPixels * sigmaPixels));
            // Weights sum to 1, so a flat region keeps its value: at sigma 0.2 the centre weight
            // is about 0.9999925 and each side about 3.7e-6.
            double denominator = 1.0 + 2.0 * sideWeightUnnormalized;
            float centerWeight = (float)(1.0 / denominator);
            float normalizedSideWeight = (float)(sideWeightUnnormalized / denominator);

            var rowMinus = new float[width];
            var rowCenter = new float[width];
            var rowPlus = new float[width];
            // Priming loads rows height - 2 and height - 1 plus row height, which clamps to the
            // top row, so the first file row blends as if the edge row repeats.
            FillHorizontalGaussianRow(values, width, height, height - 2, centerWeight, normalizedSideWeight, rowMinus);
            FillHorizontalGaussianRow(values, width, height, height - 1, centerWeight, normalizedSideWeight, rowCenter);
            FillHorizontalGaussianRow(values, width, height, height, centerWeight, normalizedSideWeight, rowPlus);

            OpenExrFloatWriter.Write(filePath, width, height, (fileRow, scanline) =>
            {
                for (int x = 0; x < width; x++)
                    scanline[x] = normalizedSideWeight * rowMinus[x] + centerWeight * rowCenter[x] + normalizedSideWeight * rowPlus[x];

                // After the last file row there is no further row to fetch.
                if (fileRow + 1 >= height) return;
                var recycled = rowPlus;
                rowPlus = rowCenter;
                rowCenter = rowMinus;
                rowMinus = recycled;
                // The next file row's centre is source row height - 2 - fileRow, so the row one
                // below it is fetched; negative rows clamp to row 0 at the bottom edge.
                int nextSourceRow = height - 2 - fileRow;
                FillHorizontalGaussianRow(values, width, height, nextSourceRow - 1, centerWeight, normalizedSideWeight, rowMinus);
            }, cancellationToken);
        }

        /// <summary>
        /// Blurs one source row horizontally into destination, clamping the row index and the edge
        /// columns so border pixels use themselves as their missing neighbours.
        /// </summary>
        private static void FillHorizontalGaussianRow(float[] values, int width, int height, int sourceRow, float centerWeight, float sideWeight, float[] destination)
        {
            int clampedSourceRow = Math.Max(0, Math.Min(height - 1, sourceRow));
            int rowOffset = clampedSourceRow * width;
            for (int x = 0; x < width; x++)
            {
                int left = x > 0 ? x - 1 : 0;
                int right = x + 1 < width ? x + 1 : width - 1;
                destination[x] = sideWeight * values[rowOffset + left] + centerWeight * values[rowOffset + x] + sideWeight * values[rowOffset + right];
            }
        }

        /// <summary>
        /// Writes a hand-built JSON sidecar with the map file names, grid, spacing, scratch
        /// settings, bounds and value mappings; the displacement amount is the Z range and the base
        /// surface is zMin, matching the depth normalization.
        /// </summary>
        private static void WriteMetadata(string metadataFilePath, string depthFilePath, string anisotropyFilePath, string scratchFilePath, int width, int height, double stepX, double stepY, BoundingBox bounds, double pointSpacing, double fineStep, double arcApproximation, double scratchSpacing, double scratchWidth, int scratchSupersampling, int scratchNoiseSeed)
        {
            string json =
                "{\n" +
                "  \"depthFile\": \"" + Escape(depthFilePath) + "\",\n" +
                "  \"anisotropyFile\": \"" + Escape(anisotropyFilePath) + "\",\n" +
                "  \"scratchFile\": \"" + Escape(scratchFilePath) + "\",\n" +
                "  \"channel\": \"Y\",\n" +
                "  \"pixelType\": \"float32\",\n" +
                $"  \"width\": {width},\n" +
                $"  \"height\": {height},\n" +
                "  \"pointSpacingRequested\": " + Format(pointSpacing) + ",\n" +
                "  \"pixelSpacingX\": " + Format(stepX) + ",\n" +
                "  \"pixelSpacingY\": " + Format(stepY) + ",\n" +
                "  \"fineStep\": " + Format(fineStep) + ",\n" +
                "  \"arcApproximation\": " + Format(arcApproximation) + ",\n" +
                "  \"scratchSpacing\": " + Format(scratchSpacing) + ",\n" +
                "  \"scratchWidth\": " + Format(scratchWidth) + ",\n" +
                $"  \"scratchSupersampling\": {scratchSupersampling},\n" +
                "  \"scratchGaussianBlurSigmaPixels\": " + Format(ScratchBlurSigmaPixels) + ",\n" +
                $"  \"scratchNoiseSeed\": {scratchNoiseSeed},\n" +
                "  \"xMin\": " + Format(bounds.Min.X) + ",\n" +
                "  \"xMax\": " + Format(bounds.Max.X) + ",\n" +
                "  \"yMin\": " + Format(bounds.Min.Y) + ",\n" +
                "  \"yMax\": " + Format(bounds.Max.Y) + ",\n" +
                "  \"zMin\": " + Format(bounds.Min.Z) + ",\n" +
                "  \"zMax\": " + Format(bounds.Max.Z) + ",\n" +
                "  \"vrayBaseSurfaceZ\": " + Format(bounds.Min.Z) + ",\n" +
                "  \"vrayDisplacementAmount\": " + Format(bounds.Max.Z - bounds.Min.Z) + ",\n" +
                "  \"vrayDisplacementShift\": 0.0,\n" +
                "  \"anisotropyGradient\": \"angular radial cutter stamps written only where that timestep removes material\",\n" +
                "  \"scratchMapping\": \"continuous high-frequency 2D noise mapped into cutter-local polar coordinates, forming dense broken concentric arcs; seeded per cutter stamp and written only where material is removed\",\n" +
                "  \"colorSpace\": \"Raw/Linear\",\n" +
                "  \"row0MapsTo\": \"yMax\",\n" +
                "  \"depthValueMapping\": \"value = (surfaceZ - zMin) / (zMax - zMin)\",\n" +
                "  \"anisotropyValueMapping\": \"smoothstep(wrap((-atan2(dy, dx) - pi/2) / (2*pi)))\"\n" +
                "}\n";

            // UTF-8 without a byte-order mark.
            File.WriteAllText(metadataFilePath, json, new UTF8Encoding(false));
        }

        private static void DeleteExportFile(string filePath)
        {
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                File.Delete(filePath);
        }

        /// <summary>
        /// Round-trip invariant formatting, so values parse back exactly and always use a period as
        /// the decimal separator.
        /// </summary>
        internal static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Only the file name is stored, with backslashes and quotes escaped for a JSON string.
        /// </summary>
        internal static string Escape(string path) => Path.GetFileName(path).Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
