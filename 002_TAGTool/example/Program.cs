using System;
using System.Collections.Generic;
using TAG_Tool;

namespace TAG_Tool.Example
{
    /// <summary>
    /// Opens a disc image, prints its serial and PARAM.SFO fields, extracts one file and, given a
    /// patch file, applies it and saves the image.
    /// Usage: &lt;image&gt; &lt;path in image&gt; &lt;out file&gt; [&lt;patch file&gt;]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                UMD umd = new UMD(args[0]);
                Console.WriteLine("Serial: {0}", umd.PVD.UMDSerial);
                foreach (KeyValuePair<string, string> field in umd.ParamSFO.fields)
                {
                    Console.WriteLine("{0} = {1}", field.Key, field.Value);
                }
                umd.ExtractFile(args[2], args[1]);
                Console.WriteLine("Extracted {0} to {1}", args[1], args[2]);
                if (args.Length > 3)
                {
                    umd.Patch(args[3]);
                    umd.Save();
                    Console.WriteLine("Patched with {0}", args[3]);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e.Message);
            }
        }
    }
}
