// Stand-in for Microsoft.WindowsAPICodePack.Shell, which no package registry serves. Instead of the
// Windows shell's property system, it reads an image's keywords and comment from its own EXIF
// metadata (XPKeywords and XPComment, UTF-16 text), with the members that this program calls.
using System.Drawing;
using System.Linq;
using System.Text;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellFile
    {
        private const int XPCommentId = 0x9C9C;
        private const int XPKeywordsId = 0x9C9E;

        public ShellProperties Properties { get; private set; }

        public static ShellFile FromFilePath(string path)
        {
            // Image.FromFile throws for a file that GDI+ cannot load as an image, unlike the
            // library's ShellFile, which opens any file the shell can; the keywords and comment
            // are read once here, and the image is closed before they are returned.
            using (var image = Image.FromFile(path))
            {
                string keywords = ReadText(image, XPKeywordsId);
                return new ShellFile
                {
                    Properties = new ShellProperties
                    {
                        System = new ShellPropertySystem
                        {
                            Keywords = new ShellProperty<string[]>(keywords == null ? null : keywords.Split(';').Select(keyword => keyword.Trim()).Where(keyword => keyword.Length > 0).ToArray()),
                            Comment = new ShellProperty<string>(ReadText(image, XPCommentId))
                        }
                    }
                };
            }
        }

        private static string ReadText(Image image, int id)
        {
            if (!image.PropertyIdList.Contains(id))
            {
                return null;
            }

            return Encoding.Unicode.GetString(image.GetPropertyItem(id).Value).TrimEnd('\0');
        }
    }

    public class ShellProperties
    {
        public ShellPropertySystem System { get; internal set; }
    }

    public class ShellPropertySystem
    {
        public ShellProperty<string[]> Keywords { get; internal set; }
        public ShellProperty<string> Comment { get; internal set; }
    }

    public class ShellProperty<T>
    {
        public ShellProperty(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }

        public object ValueAsObject
        {
            get { return Value; }
        }
    }
}
