/*
 * Holds an incoming file's path and name, both null until assigned.
 */
namespace ZennoRa
{
    public class IncomingFile
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }

        public IncomingFile()
        { }
    }
}
