// Stand-in for Goheer.EXIF's EXIFextractor, which no package registry serves. It reads and writes
// the EXIF tags of a System.Drawing bitmap through its property items, with the members that this
// program calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Goheer.EXIF
{
    public class EXIFextractor
    {
        private const short AsciiType = 2;
        private const short ShortType = 3;
        private const short LongType = 4;

        private static readonly Dictionary<string, int> TagIds = new Dictionary<string, int>
        {
            { "Orientation", 0x112 }
        };

        private readonly Bitmap _bitmap;

        /// <summary>
        /// The separator given by callers is not needed to read single values.
        /// </summary>
        public EXIFextractor(ref Bitmap bitmap, string separator)
        {
            _bitmap = bitmap;
        }

        /// <summary>
        /// The value of the named tag as text or number, or null when the image lacks it.
        /// </summary>
        public object this[string name]
        {
            get
            {
                int id;
                if (!TagIds.TryGetValue(name, out id) || !_bitmap.PropertyIdList.Contains(id))
                {
                    return null;
                }

                PropertyItem item = _bitmap.GetPropertyItem(id);
                switch (item.Type)
                {
                    case AsciiType:
                        return Encoding.ASCII.GetString(item.Value).TrimEnd('\0');
                    case ShortType:
                        return BitConverter.ToUInt16(item.Value, 0);
                    case LongType:
                        return BitConverter.ToUInt32(item.Value, 0);
                    default:
                        return item.Value;
                }
            }
        }

        /// <summary>
        /// Writes the tag on the bitmap; a tag the image already has keeps its type, a new one is
        /// written as text.
        /// </summary>
        public void setTag(int id, string value)
        {
            PropertyItem item = _bitmap.PropertyIdList.Contains(id)
                ? _bitmap.GetPropertyItem(id)
                : (PropertyItem)FormatterServices.GetUninitializedObject(typeof(PropertyItem));

            if (item.Id != id)
            {
                item.Id = id;
                item.Type = AsciiType;
            }

            switch (item.Type)
            {
                case ShortType:
                    item.Value = BitConverter.GetBytes(ushort.Parse(value));
                    break;
                case LongType:
                    item.Value = BitConverter.GetBytes(uint.Parse(value));
                    break;
                default:
                    item.Type = AsciiType;
                    item.Value = Encoding.ASCII.GetBytes(value + "\0");
                    break;
            }

            item.Len = item.Value.Length;
            _bitmap.SetPropertyItem(item);
        }
    }
}
