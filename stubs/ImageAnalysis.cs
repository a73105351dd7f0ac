// Stand-in for the host's Maps.Common.ImageAnalysis library, which is not here: per-channel
// histograms kept by a histogram service, and a calculator that counts the pixels of a set of
// grayscale TIFF tiles into one of them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using BitMiracle.LibTiff.Classic;

namespace Maps.Common.ImageAnalysis
{
    public interface IImageAnalyzer : IDisposable
    {
    }

    public interface ITileSetImageAnalyzer : IImageAnalyzer
    {
        void Reset();
        void BatchBegin();
        void BatchEnd();
        void Resize(int columns, int rows);
        void TileImageMoved(int oldColumn, int oldRow, int newColumn, int newRow);
        void TileImageChanged(int column, int row, string oldName, string newName, Rectangle oldSubRect, Rectangle newSubRect);
        void TileImageRenamed(int column, int row, string oldName, string newName);
    }

    public enum HistogramChangeReason
    {
        TileImagesChanged,
        TileSetResized,
        TileSetReset
    }

    public record HistogramChangeEventArgs(HistogramChangeReason Reason);

    public record AnalyzersChangedEventArgs(Guid Guid);

    /// <summary>
    /// Pixel counts per intensity 0..MaxPixelIntensity; higher intensities count at the maximum.
    /// </summary>
    public class Histogram
    {
        private readonly long[] counts = new long[UInt16.MaxValue + 1];
        private long total;

        public UInt16 MaxPixelIntensity { get; set; } = UInt16.MaxValue;

        /// <summary>
        /// The lowest intensity at which the pixels at or below it are more than blackTailPercent
        /// of all; 0 when empty.
        /// </summary>
        public int GetPixelMin(double blackTailPercent)
        {
            long below = 0;
            for (int intensity = 0; intensity <= MaxPixelIntensity; intensity++)
            {
                below += counts[intensity];
                if (below * 100.0 > blackTailPercent * total)
                {
                    return intensity;
                }
            }
            return total == 0 ? 0 : MaxPixelIntensity;
        }

        /// <summary>
        /// The highest intensity at which the pixels at or above it are more than whiteTailPercent
        /// of all, never below GetPixelMin(blackTailPercent); MaxPixelIntensity when empty.
        /// </summary>
        public int GetPixelMax(double whiteTailPercent, double blackTailPercent)
        {
            var min = GetPixelMin(blackTailPercent);
            long above = 0;
            for (int intensity = MaxPixelIntensity; intensity > min; intensity--)
            {
                above += counts[intensity];
                if (above * 100.0 > whiteTailPercent * total)
                {
                    return intensity;
                }
            }
            return total == 0 ? MaxPixelIntensity : min;
        }

        internal void Add(int[] tileCounts, int sign)
        {
            for (int intensity = 0; intensity < tileCounts.Length; intensity++)
            {
                counts[intensity] += sign * tileCounts[intensity];
                total += sign * tileCounts[intensity];
            }
        }

        internal void Clear()
        {
            Array.Clear(counts);
            total = 0;
        }
    }

    public interface IHistogramService
    {
        Histogram GetOrCreateHistogram(Guid guid, out bool created);
    }

    /// <summary>
    /// Keeps one histogram per guid for as long as the program runs.
    /// </summary>
    public class HistogramService : IHistogramService
    {
        private readonly Dictionary<Guid, Histogram> histograms = new Dictionary<Guid, Histogram>();

        public Histogram GetOrCreateHistogram(Guid guid, out bool created)
        {
            created = !histograms.TryGetValue(guid, out var histogram);
            if (created)
            {
                histogram = histograms[guid] = new Histogram();
            }
            return histogram;
        }
    }

    /// <summary>
    /// Keeps each tile's pixel counts by column and row, and their sum in the histogram.
    /// </summary>
    public class TileSetHistogramCalculator : ITileSetImageAnalyzer
    {
        private readonly Dictionary<(int Column, int Row), (string Name, int[] Counts)> tiles =
            new Dictionary<(int Column, int Row), (string Name, int[] Counts)>();

        private bool inBatch;
        private HistogramChangeReason? pendingReason;
        private bool disposed;

        /// <param name="path">The project's folder; tile names arrive as full file names.</param>
        public TileSetHistogramCalculator(string path, Guid channelGuid)
        {
            ChannelGuid = channelGuid;
        }

        public Guid ChannelGuid { get; }
        public Histogram Histogram { get; private set; }

        public event EventHandler<HistogramChangeEventArgs> HistogramChanged;

        /// <summary>
        /// Starts from an empty tile set, so the histogram is emptied too.
        /// </summary>
        public void Initialize(Histogram histogram)
        {
            Histogram = histogram;
            tiles.Clear();
            histogram.Clear();
        }

        public void TileImageChanged(int column, int row, string oldName, string newName, Rectangle oldSubRect, Rectangle newSubRect)
        {
            // Read first, so that a file that cannot be read leaves the tile as it was.
            var counts = string.IsNullOrEmpty(newName) ? null : ReadCounts(newName, newSubRect);
            RemoveTile((column, row));
            if (counts != null)
            {
                tiles[(column, row)] = (newName, counts);
                Histogram.Add(counts, 1);
            }
            OnHistogramChanged(HistogramChangeReason.TileImagesChanged);
        }

        public void TileImageMoved(int oldColumn, int oldRow, int newColumn, int newRow)
        {
            if (tiles.Remove((oldColumn, oldRow), out var tile))
            {
                tiles[(newColumn, newRow)] = tile;
            }
        }

        public void TileImageRenamed(int column, int row, string oldName, string newName)
        {
            if (tiles.TryGetValue((column, row), out var tile))
            {
                tiles[(column, row)] = (newName, tile.Counts);
            }
        }

        public void Resize(int columns, int rows)
        {
            foreach (var key in tiles.Keys.Where(k => k.Column >= columns || k.Row >= rows).ToList())
            {
                RemoveTile(key);
            }
            OnHistogramChanged(HistogramChangeReason.TileSetResized);
        }

        public void Reset()
        {
            tiles.Clear();
            Histogram.Clear();
            OnHistogramChanged(HistogramChangeReason.TileSetReset);
        }

        public void BatchBegin()
        {
            inBatch = true;
        }

        public void BatchEnd()
        {
            inBatch = false;
            if (pendingReason is HistogramChangeReason reason)
            {
                pendingReason = null;
                OnHistogramChanged(reason);
            }
        }

        public void Dispose()
        {
            tiles.Clear();
            disposed = true;
        }

        private void RemoveTile((int Column, int Row) key)
        {
            if (tiles.Remove(key, out var tile))
            {
                Histogram.Add(tile.Counts, -1);
            }
        }

        private void OnHistogramChanged(HistogramChangeReason reason)
        {
            if (disposed)
            {
                return;
            }
            if (inBatch)
            {
                pendingReason = reason;
                return;
            }
            HistogramChanged?.Invoke(this, new HistogramChangeEventArgs(reason));
        }

        /// <summary>
        /// Counts the pixels of an 8- or 16-bit grayscale TIFF inside subRect, or in the whole
        /// image when subRect is empty.
        /// </summary>
        private int[] ReadCounts(string fileName, Rectangle subRect)
        {
            using var tiff = Tiff.Open(fileName, "r") ?? throw new FileNotFoundException("Cannot open the tile image as a TIFF", fileName);
            var image = new Rectangle(0, 0, tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
            var bits = tiff.GetField(TiffTag.BITSPERSAMPLE)?[0].ToInt() ?? 1;
            var samples = tiff.GetField(TiffTag.SAMPLESPERPIXEL)?[0].ToInt() ?? 1;
            if (samples != 1 || (bits != 8 && bits != 16))
            {
                throw new InvalidDataException($"{fileName} is not an 8- or 16-bit grayscale TIFF");
            }

            var area = subRect.IsEmpty ? image : Rectangle.Intersect(image, subRect);
            var counts = new int[Histogram.MaxPixelIntensity + 1];
            var line = new byte[tiff.ScanlineSize()];
            for (int y = area.Top; y < area.Bottom; y++)
            {
                if (!tiff.ReadScanline(line, y))
                {
                    throw new InvalidDataException($"Cannot read row {y} of {fileName}");
                }
                for (int x = area.Left; x < area.Right; x++)
                {
                    int intensity = bits == 8 ? line[x] : BitConverter.ToUInt16(line, 2 * x);
                    counts[Math.Min(intensity, Histogram.MaxPixelIntensity)]++;
                }
            }
            return counts;
        }
    }
}
