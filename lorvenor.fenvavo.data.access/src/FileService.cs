/*
 * Static helpers for image files and display strings. They read and write the EXIF date-taken tag,
 * rotate images on disk, and build WPF bitmaps at fixed decode sizes. They also save thumbnails
 * and profile images, and derive the paths of .timg thumbnails and .profimg profile files.
 * Thumbnails are written hidden, so each routine that writes over one lifts or avoids that
 * attribute first. Profile paths are built from FenvavoDbService.DataFolderPath, so its Setup must
 * have run or the folder part of the path is empty. The date and string helpers map null to null,
 * an empty string or a dash, depending on the helper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using Goheer.EXIF;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.data.access.Constants;
using System.Runtime.Serialization;

namespace lorvenor.fenvavo.data.access
{
    public static class FileService
    {
        /// <summary>
        /// EXIF tag 0x9003 is DateTimeOriginal, stored as ASCII text in the form yyyy:MM:dd
        /// HH:mm:ss.
        /// </summary>
        internal const int DateTakenPropertyItemId = 0x9003;

        internal static DateTime? GetDateTakenFromImage(string path)
        {
            //get image date taken exif 
            Regex pattern = new Regex(":");
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // With validation off, only the headers and metadata need to be read, not the full
                // pixel data.
                using (Image image = Image.FromStream(fs, false, false))
                {
                    // SingleOrDefault throws if the tag appears more than once. A missing tag
                    // yields null.
                    var propItem = image.PropertyItems.SingleOrDefault(item => item.Id == DateTakenPropertyItemId);
                    if (propItem == null)
                    {
                        return null;
                    }
                    // Only the first two colons become dashes, so yyyy:MM:dd HH:mm:ss turns into
                    // yyyy-MM-dd HH:mm:ss for DateTime.Parse while the time colons stay. Text that
                    // still fails to parse throws FormatException.
                    return DateTime.Parse(pattern.Replace(Encoding.UTF8.GetString(propItem.Value), "-", 2));
                }
            }
        }

        public static void CopyImageWithDateTaken(string path, string destPath, DateTime dateTaken)
        {
            using (Bitmap image = new Bitmap(path))
            {
                PropertyItem[] propItems = image.PropertyItems;
                // PropertyItem has no public constructor, so an uninitialized instance is created
                // and each field is set by hand below.
                PropertyItem dateTakenPropertyItem = (PropertyItem)FormatterServices.GetUninitializedObject(typeof(PropertyItem));
                dateTakenPropertyItem.Id = DateTakenPropertyItemId;
                // Writes the same colon format that GetDateTakenFromImage reads back.
                var byteData = Encoding.UTF8.GetBytes(dateTaken.ToString("yyyy:MM:dd HH:mm:ss") + "\0"); //null terminate
                dateTakenPropertyItem.Value = byteData;
                dateTakenPropertyItem.Len = byteData.Length;
                // Type 2 is the EXIF ASCII type, and Len includes the terminating null byte.
                dateTakenPropertyItem.Type = 2; 
                image.SetPropertyItem(dateTakenPropertyItem);
                // destPath must differ from path, because a Bitmap built from a file path keeps
                // that file open until it is disposed.
                image.Save(destPath);
            }
        }

        #region TagService
        public static string MergeTags(List<string> tags)
        {
            // Null and empty lists both give an empty string. Otherwise the tags are joined with
            // semicolons, so a and b give "a;b".
            if (tags == null) return "";
            if (tags.Count <= 0) return "";

            return string.Join(";", tags.ToArray());
        }
        #endregion

        #region DateService
        public static string GetMonthName(int? month)
        {
            if (month == null)
                return null;
            // The name comes from the current culture and is upper-cased. GetMonthName throws for
            // a month outside 1 to 13.
            return System.Globalization.DateTimeFormatInfo.CurrentInfo.GetMonthName(month.Value).ToUpper();
        }

        #endregion

        #region ImageService
        public static void CorrectImageOrientation(string imagePath)
        {
            // The file is read into memory first, so the bitmap does not lock it and can be saved
            // over it.
            Bitmap bitmap = new Bitmap(new MemoryStream(File.ReadAllBytes(imagePath)));
            // Any exception raised after the bitmap is built is swallowed, so an image that cannot
            // be read or saved is left as it was and the caller gets no error.
            try
            {
                EXIFextractor exifExtractor = new EXIFextractor(ref bitmap, "n");

                if (exifExtractor["Orientation"] != null)
                {
                    RotateFlipType rotateFlipType = OrientationToFlipType(exifExtractor["Orientation"].ToString());

                    // Orientation 1, unreadable text and values outside 1 to 8 all map to no
                    // change, and then the file is not rewritten.
                    if (rotateFlipType != RotateFlipType.RotateNoneFlipNone)
                    {
                        bitmap.RotateFlip(rotateFlipType);
                        // Tag 0x112 is EXIF Orientation. Resetting it to 1 records that the pixels
                        // are now upright, so viewers do not rotate them a second time.
                        exifExtractor.setTag(0x112, "1");
                        bitmap.Save(imagePath);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                bitmap.Dispose();
                // Forces a collection so the large bitmap is freed at once.
                GC.Collect();
            }         
        }

        static RotateFlipType OrientationToFlipType(string orientation)
        {
            // Strips null characters left over from the EXIF ASCII value. For example, "6\0"
            // becomes "6", which maps to Rotate90FlipNone.
            orientation = orientation.Replace("\0", string.Empty);
            int val;
            if (!int.TryParse(orientation, out val))
            {
                return RotateFlipType.RotateNoneFlipNone;
            }
            // Each case undoes the EXIF orientation. For example, 6 needs a 90 degree clockwise
            // turn and 3 needs a half turn. The mirrored orientations 2, 4, 5 and 7 also flip on
            // X.
            switch (val)
            {
                case 1:
                    return RotateFlipType.RotateNoneFlipNone;
                case 2:
                    return RotateFlipType.RotateNoneFlipX;
                case 3:
                    return RotateFlipType.Rotate180FlipNone;
                case 4:
                    return RotateFlipType.Rotate180FlipX;
                case 5:
                    return RotateFlipType.Rotate90FlipX;
                case 6:
                    return RotateFlipType.Rotate90FlipNone;
                case 7:
                    return RotateFlipType.Rotate270FlipX;
                case 8:
                    return RotateFlipType.Rotate270FlipNone;
                default:
                    return RotateFlipType.RotateNoneFlipNone;
            }
        }

        /// <summary>
        /// Extension method that encodes the image as one JPEG frame, writes it over any file at
        /// filePath, and then marks the file hidden.
        /// </summary>
        public static void SaveThumbnail(this BitmapImage image, string filePath)
        {
            JpegBitmapEncoder jpegEncoder = new JpegBitmapEncoder();
            jpegEncoder.Frames.Add(BitmapFrame.Create(image));

            // The old file is deleted first because thumbnails are hidden, and FileMode.Create
            // cannot open an existing hidden file.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (var fs = new FileStream(filePath, FileMode.Create))
            {
                jpegEncoder.Save(fs);
            }
            File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.Hidden);
        }

        public static BitmapImage GetImage(string imageUri)
        {
            BitmapImage img = new BitmapImage();

            img.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the file is not held open
            // afterwards. IgnoreImageCache makes a file changed on disk be read again instead of
            // coming from WPF's cache.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // imageUri must be an absolute path or URI, or the Uri constructor throws.
            img.UriSource = new Uri(imageUri);
            img.EndInit();

            return img;
        }

        public static BitmapImage GetImageThumbnail(string imageUri)
        {
            //image is not existing
            if (!System.IO.File.Exists(imageUri))
            {
                // A missing file gives null here, whereas GetImageThumbnailEx returns an empty
                // BitmapImage instead.
                return null;
            }
            // Only the width is set, so WPF keeps the aspect ratio and decodes the image 250
            // pixels wide, which keeps memory low for large photos.
            int decodePixelWidth = 250;
            //image is existing
            BitmapImage img = new BitmapImage();

            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(imageUri);
            img.DecodePixelWidth = decodePixelWidth;
            img.EndInit();

            return img;
        }

        /// <summary>
        /// Null in gives null out, here and in the two date-part helpers below.
        /// </summary>
        public static DateTime? RemoveTimeFromDate(DateTime? date)
        {
            if (date != null)
                return date.Value.Date;

            return null;
        }

        public static int? GetMonthFromDate(DateTime? date)
        {
            if (date != null)
                return date.Value.Month;

            return null;
        }

        public static int? GetYearFromDate(DateTime? date)
        {
            if (date != null)
                return date.Value.Year;

            return null;
        }

        public static BitmapImage GetImageThumbnailEx(string imageUri)
        {
            BitmapImage img = new BitmapImage();
            //image is not existing
            if (!File.Exists(imageUri))
            {
                // The BitmapImage returned here has no source and was never initialized.
                return img;
            }
            //image is existing
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            // DelayCreation postpones creating the image until it is first used.
            img.CreateOptions = BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(imageUri);
            img.EndInit();

            return img;
        }
        #endregion

        #region vm
        public static BitmapImage GetImageThumbnailForProfile(string imageUri)
        {
            // Decodes the image 100 pixels wide, with the height scaled to keep the aspect ratio.
            int decodePixelWidth = 100;
            BitmapImage img = new BitmapImage();

            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(imageUri);
            img.DecodePixelWidth = decodePixelWidth;
            img.EndInit();

            return img;
        }
        public static string GetDateString(DateTime? date)
        {
            if (date.HasValue)
            {
                // Gives the unpadded day, the abbreviated month, the year and the weekday name in
                // the current culture, all upper-cased. Null gives an empty string.
                return date.Value.ToString("d MMM yyyy, dddd").ToUpper();
            }
            return String.Empty;
        }
        public static string GetDateStringLong(DateTime? date)
        {
            if (date.HasValue)
            {
                return date.Value.ToString("dd MMMM, yyyy");
            }
            return String.Empty;
        }
        public static string GetDateStringStd(DateTime? date)
        {
            if (date.HasValue)
            {
                return date.Value.ToString("dd.MM.yyyy");
            }

            // Null shows as a dash here, unlike the two formats above, which give an empty string.
            return "-";
        }

        /// <summary>
        /// The file is read into memory first, since GDI+ cannot save over the file a bitmap was
        /// opened from. The bitmap is disposed on every path.
        /// </summary>
        public static void RotateImage(string imagePath, RotateFlipType flip)
        {
            Bitmap bitmap = new Bitmap(new MemoryStream(File.ReadAllBytes(imagePath)));
            try
            {
                EXIFextractor exif = new EXIFextractor(ref bitmap, "n");
                bitmap.RotateFlip(flip);
                // A hidden file (every thumbnail) cannot be opened to be written over, so the hidden
                // attribute is lifted for the save and put back after it.
                var attributes = File.GetAttributes(imagePath);
                File.SetAttributes(imagePath, attributes & ~FileAttributes.Hidden);
                bitmap.Save(imagePath);
                File.SetAttributes(imagePath, attributes);
            }
            finally
            {
                bitmap.Dispose();
            }
        }

        /// <summary>
        /// Replaces the extension with .timg in the same folder, so C:\a\b.jpg gives C:\a\b.timg.
        /// DeleteImage removes a thumbnail at this same path.
        /// </summary>
        public static string GetTImagePathFromImagePath(string path)
        {
            var name = Path.GetFileName(path);
            var directory = Path.GetDirectoryName(path);

            return directory + @"\" + Path.GetFileNameWithoutExtension(name) + ".timg";
        }

        /// <summary>
        /// Builds the same string as GetTImagePathFromImagePath, so a relative input stays
        /// relative.
        /// </summary>
        public static string GetTImageRelativePathFromImagePath(string path)
        {
            var name = Path.GetFileName(path);
            var directory = Path.GetDirectoryName(path);

            return directory + @"\" + Path.GetFileNameWithoutExtension(name) + ".timg";
        }

        public static BitmapImage SetProfileImageSize(string imageUri)
        {
            // Both dimensions are set, so the image is scaled to exactly 148 by 197 pixels
            // whatever its aspect ratio.
            int decodePixelWidth = 148;
            int decodePixelHeight = 197;
            BitmapImage img = new BitmapImage();

            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(imageUri);
            img.DecodePixelWidth = decodePixelWidth;
            img.DecodePixelHeight = decodePixelHeight;
            img.EndInit();

            return img;
        }

        /// <summary>
        /// Writes a PNG over any existing file. Unlike SaveThumbnail, it neither deletes the old
        /// file first nor marks the new one hidden.
        /// </summary>
        public static void SaveProfileImage(this BitmapImage image, string filePath)
        {

            PngBitmapEncoder pngEncoder = new PngBitmapEncoder() { };

            pngEncoder.Frames.Add(BitmapFrame.Create(image));

            using (var fs = new FileStream(filePath, FileMode.Create))
            {
                pngEncoder.Save(fs);
            }
        }
        /// <summary>
        /// Maps null to an empty string. Any other text passes through unchanged.
        /// </summary>
        public static string StringIsNull(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return text;
        }
        #endregion

        #region DeleteImage
        public static void DeleteImage(string path)
        {
            var directory = System.IO.Path.GetDirectoryName(path);
            var fileName = System.IO.Path.GetFileNameWithoutExtension(path);
            // File.Delete raises no error for a missing file, so an image without a thumbnail is
            // still deleted. The image goes first, so if deleting it throws, the thumbnail is kept
            // too.
            var thumbnailPath = String.Format("{0}\\{1}.timg", directory, fileName);
            System.IO.File.Delete(path);
            System.IO.File.Delete(thumbnailPath);
        } 

        #endregion

        #region image services
        public static BitmapImage LoadImage(byte[] imageData)
        {
            // Null or empty data returns null instead of attempting a decode.
            if (imageData == null || imageData.Length == 0) return null;
            var image = new BitmapImage();
            using (var mem = new MemoryStream(imageData))
            {
                mem.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // OnLoad reads all the data during EndInit, which is why the stream can be
                // disposed as soon as the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = mem;
                image.EndInit();
            }
            // Freezing makes the image read-only, so it can be used on threads other than the one
            // that created it.
            image.Freeze();
            return image;
        }
        #endregion

        #region Profile Photo

        public static bool CheckPatientProfileImage(string patientId)
        {

            // The profile image is the file named patientId plus .profimg in the data folder, the
            // same path that GetProfileImagePath returns.
            if (!File.Exists(String.Format("{0}\\{1}.profimg", FenvavoDbService.DataFolderPath, patientId )))
            {
                return false;
            }

            return true;
        }

        public static string GetProfileImagePath(string patientId)
        {
            return String.Format("{0}\\{1}.profimg", FenvavoDbService.DataFolderPath, patientId);
        }

        #endregion
    }
}
