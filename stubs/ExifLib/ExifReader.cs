// Stands in for ExifLib (ExifReader.ReadJpeg and JpegInfo's GPS position and date). The JPEG's
// EXIF tags are read with MetadataExtractor (the GPS directory and the IFD0 date).
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace ExifLib
{
    /// <summary>What was read from a JPEG: the GPS position as degrees, minutes and seconds, and the date.</summary>
    public class JpegInfo
    {
        /// <summary>The IFD0 date as EXIF writes it ("yyyy:MM:dd HH:mm:ss"), or null when absent.</summary>
        public string DateTime;

        /// <summary>Latitude as degrees, minutes, seconds; all zero when the image has none.</summary>
        public double[] GpsLatitude = new double[3];

        /// <summary>Longitude as degrees, minutes, seconds; all zero when the image has none.</summary>
        public double[] GpsLongitude = new double[3];
    }

    public static class ExifReader
    {
        /// <summary>Reads the EXIF GPS position of the JPEG in the stream (from its current position).</summary>
        public static JpegInfo ReadJpeg(Stream stream)
        {
            var info = new JpegInfo();
            IEnumerable<MetadataExtractor.Directory> directories;
            try
            {
                directories = JpegMetadataReader.ReadMetadata(stream);
            }
            catch (ImageProcessingException)
            {
                // Not a JPEG: nothing is known about its position.
                return info;
            }

            info.DateTime = directories.OfType<ExifIfd0Directory>().FirstOrDefault()?.GetString(ExifDirectoryBase.TagDateTime);

            var gps = directories.OfType<GpsDirectory>().FirstOrDefault();
            if (gps != null)
            {
                info.GpsLatitude = ReadDegrees(gps, GpsDirectory.TagLatitude);
                info.GpsLongitude = ReadDegrees(gps, GpsDirectory.TagLongitude);
            }
            return info;
        }

        private static double[] ReadDegrees(GpsDirectory gps, int tag)
        {
            var values = gps.GetRationalArray(tag);
            if (values == null || values.Length != 3)
            {
                return new double[3];
            }
            return values.Select(v => v.ToDouble()).ToArray();
        }
    }
}
