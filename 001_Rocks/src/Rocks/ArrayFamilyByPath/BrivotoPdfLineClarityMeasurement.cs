/*
 * Turns two sets of 8-bit luminance samples into average darkness, 255 minus luminance, for a
 * model edge and an annotation line. It also returns their ratio and sample counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Measurements compare a representative model edge against the local
    /// annotation dark pixels.
    /// </summary>
    internal sealed class BrivotoPdfLineClarityMeasurement
    {
        public double ModelEdgeDarkness { get; set; }
        public double AnnotationLineDarkness { get; set; }
        public double ModelToAnnotationRatio { get; set; }
        public int ModelSampleCount { get; set; }
        public int AnnotationSampleCount { get; set; }

        /// <summary>
        /// A null input is treated as empty, and empty input throws. For example, model samples
        /// [55, 55] give darkness 200 and annotation [155] gives 100, so the ratio is 2. An
        /// all-white annotation (255) has darkness 0, which yields ratio 0 instead of a division by
        /// zero.
        /// </summary>
        public static BrivotoPdfLineClarityMeasurement Measure(
            IEnumerable<byte> modelEdgeLuminance,
            IEnumerable<byte> annotationLineLuminance)
        {
            byte[] model = (modelEdgeLuminance ?? new byte[0]).ToArray();
            byte[] annotation = (annotationLineLuminance ?? new byte[0]).ToArray();
            if (model.Length == 0 || annotation.Length == 0)
                throw new ArgumentException("Both line sample regions must contain pixels.");

            double modelDarkness = model.Average(value => 255.0 - value);
            double annotationDarkness = annotation.Average(value => 255.0 - value);
            return new BrivotoPdfLineClarityMeasurement
            {
                ModelEdgeDarkness = modelDarkness,
                AnnotationLineDarkness = annotationDarkness,
                ModelToAnnotationRatio = annotationDarkness <= 0 ? 0 : modelDarkness / annotationDarkness,
                ModelSampleCount = model.Length,
                AnnotationSampleCount = annotation.Length
            };
        }
    }
}
