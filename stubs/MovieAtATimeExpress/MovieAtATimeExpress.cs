// Stand-in for "Movie at a Time Express.exe", the Windows program that WCF QTCheck runs on a movie file (ShellRunner,
// behind ConfigurationStatic.RatingsToolPath). It checks that the file is a QuickTime movie and prints its top-level
// atoms, one "<type> <size>" a line; a file that is not one is answered with an error line and exit code 1.
//   mono MovieAtATimeExpress.exe movie.mp4
using System;
using System.IO;
using System.Text;

namespace MovieAtATimeExpressStandIn
{
    public static class MovieAtATimeExpress
    {
        public static int Main(string[] args)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(args[0])))
                {
                    long length = reader.BaseStream.Length, position = 0;
                    while (position + 8 <= length)
                    {
                        reader.BaseStream.Position = position;
                        byte[] header = reader.ReadBytes(8);
                        long size = ((long)header[0] << 24) | ((long)header[1] << 16) | ((long)header[2] << 8) | header[3];
                        string type = Encoding.ASCII.GetString(header, 4, 4);
                        if (size == 1)
                        {
                            byte[] large = reader.ReadBytes(8);
                            size = 0;
                            foreach (byte b in large)
                                size = (size << 8) | b;
                        }
                        else if (size == 0)
                        {
                            size = length - position;
                        }
                        if ((position == 0 && type != "ftyp" && type != "moov" && type != "mdat" && type != "wide") || size < 8 || position + size > length)
                            throw new InvalidDataException("not a QuickTime movie");
                        Console.WriteLine(type + " " + size);
                        position += size;
                    }
                    if (position == 0)
                        throw new InvalidDataException("not a QuickTime movie");
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
        }
    }
}
