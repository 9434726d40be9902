/*
 * Resizes JPEG data from a stream within a pixel limit and quality percent, returning a memory
 * stream.
 */
using System.IO;

namespace MireVel.ImageProcessing {
	public interface IImageProcessor {
		MemoryStream ResizeJpeg(Stream stream, int maxDimensionPx, int qualityPct);
	}
}
