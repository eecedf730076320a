/*
 * Links object files by copying each named file's .bin contents, in argument order, into one .xct
 * output and then patching references between them. For each file, its .sym text is read in
 * seven-line records, with addresses and values shifted by the total length of the binaries before
 * it, and each record is sorted into a defined or an undefined list. After the output is closed
 * and reopened, each undefined entry is matched by name against the defined ones, and the found
 * value is written big-endian at the entry's address. A missing file or a bad first argument stops
 * the run, while an unmatched name is only reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace LLink
{
    class Program
    {
        /// <summary>
        /// One .sym record; address, iaddress and value already include the base offset of the file
        /// they came from.
        /// </summary>
        [Serializable()]
        public class SymbolEntry
        {
            public String name;
            public Int32 size;
            public Int32 defined;
            public Int32 address;
            public Int32 iaddress;
            public Int32 relative;
            public Int32 value;

        };

        /// <summary>
        /// SL gets records whose defined field is nonzero; SL2 gets those with zero, which are the
        /// places to patch.
        /// </summary>
        static List<SymbolEntry> SL = new List<SymbolEntry>();
        static List<SymbolEntry> SL2 = new List<SymbolEntry>();


        static void Main(string[] args)
        {
            Int32 a;
            StreamReader SR;
            BinaryReader BR;
            String Fn;
            String Strn;
            // Start of the current file within the output. For example, after a 0x200-byte first
            // file, a second-file symbol at 0x10 gets address 0x210.
            Int32 aBase = 0;
            Int32 aValue;
            Byte b0;
            Byte b1;
            Byte b2;
            Byte b3;

            SL.Clear();
            SL2.Clear();

            Console.WriteLine();
            Console.WriteLine("Lion Linker");

            // for error

            if(args.Count() == 0 || args[0][0] == '-')
            {
                Console.WriteLine("Usage: LLink filename1 filename2 ... [-oFileName]");
                Console.WriteLine();
                return;
            }


            // set output filename
            Fn = args[0] + ".xct";


            // make filename list

            List<String> Flist = args.ToList();
            List<String> Flist2 = new List<String>();


            foreach(String S in Flist)
            {
                // Options are skipped as inputs. With several -o options, the last one sets the
                // name; otherwise the first argument names the output.
                if(S[0] == '-')
                {
                    if(S.StartsWith("-o"))
                        Fn = S.Substring(2) + ".xct";
                    continue;
                 }
                


                // check file exist

                if(File.Exists(S + ".bin")==false || File.Exists(S + ".sym")==false)
                {
                    Console.WriteLine(S + " file(s) not found");
                    Console.WriteLine();
                    return;
                }

                Flist2.Add(S);
           }

                       // open output file

            BinaryWriter O = new BinaryWriter(new FileStream(Fn, FileMode.Create));
            Byte[] Buf = new Byte[1024];

            // read files

            foreach (String St in Flist2)
            {
                Strn = St;


                // read binary file and write output file



                try
                {
                    BR = new BinaryReader(new FileStream(Strn + ".bin", FileMode.Open));
               }
                catch
                {
                    Console.WriteLine(Strn + ".bin file not found");
                    Console.WriteLine();
                    return;
                }

                // The binary is copied in chunks of at most 1024 bytes, writing only the count
                // actually read.
                while (BR.BaseStream.Position < BR.BaseStream.Length)
                {
                    a = BR.Read(Buf, 0, Buf.Length);
                    O.Write(Buf, 0, a);
                }


                // open symbol file

                try
                {
                    SR = new StreamReader(Strn + ".sym", false);
               }
                catch
                {
                    Console.WriteLine(Strn + ".sym file not found");
                    Console.WriteLine();
                    return;
                }

                // read Symbol file....build symbol table


                do
                {
                    // Fields come in this order: name, defined, address, iaddress, relative, size,
                    // value. Since the loop is do-while, one record is attempted even for an empty
                    // file.
                    SymbolEntry SE = new SymbolEntry();

                    Strn = SR.ReadLine();
                    SE.name = Strn;

                    Strn = SR.ReadLine();
                    SE.defined = Convert.ToInt32(Strn);

                    Strn = SR.ReadLine();
                    SE.address = aBase + Convert.ToInt32(Strn);

                    Strn = SR.ReadLine();
                    SE.iaddress = aBase + Convert.ToInt32(Strn);

                    Strn = SR.ReadLine();
                    SE.relative = Convert.ToInt32(Strn);

                    Strn = SR.ReadLine();
                    SE.size = Convert.ToInt32(Strn);

                    Strn = SR.ReadLine();
                    SE.value = aBase + Convert.ToInt32(Strn);

                    if (SE.defined == 0)
                        SL2.Add(SE);
                    else
                        SL.Add(SE);
                }
                while (SR.EndOfStream != true);
                // The base only advances after this file's symbols are read, so they use its own
                // start offset.
                SR.Close();

                // adjust start for next file

                aBase += (Int32)new FileInfo(St + ".bin").Length;


                // close Binary file

                BR.Close();
            }

            O.Close();

            // FileMode.Open keeps the linked bytes so that Seek and Write overwrite them in place.
            O = new BinaryWriter(new FileStream(Fn, FileMode.Open));

                        // correct two byte/four byte addresses

            foreach (SymbolEntry SE2 in SL2)
            {
                SymbolEntry SE;

                // Find returns the first match, so a name defined in several files resolves to the
                // earliest one.
                SE = SL.Find(x => x.name == SE2.name);
                if (SE != null)
                {
                    O.Seek(SE2.address, SeekOrigin.Begin);
                    // A relative patch stores the distance from iaddress. For example, a value of
                    // 0x300 and an iaddress of 0x210 give 0xF0.
                    if (SE2.relative == 1)
                        aValue = SE.value - SE2.iaddress;
                    else
                        aValue = SE.value;

                    b0 = (Byte)(aValue & 0xFF);
                    b1 = (Byte)((aValue >> 8) & 0xFF);
                    b2 = (Byte)((aValue >> 16) & 0xFF);
                    b3 = (Byte)((aValue >> 24) & 0xFF);

                    // Any size other than 4 writes only the low two bytes, high byte first, and
                    // higher bits are dropped.
                    if (SE2.size == 4)
                    {
                        O.Write(b3);
                        O.Write(b2);
                        O.Write(b1);
                        O.Write(b0);
                    }
                    else
                    {
                        O.Write(b1);
                        O.Write(b0);
                    }
                }
                else
                {
                    // The bytes at this reference stay as copied from the .bin, and linking
                    // continues.
                    Console.WriteLine(SE2.name + " not found ");
                }
             }


            Console.WriteLine(Fn + " created ");
            Console.WriteLine();
            O.Close();

        }
    }
}
