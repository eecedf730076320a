/*
 * Drives the LLink linker end to end: each test writes .bin/.sym module pairs into a fresh
 * temporary directory, runs the linker's entry point with command-line arguments, and checks the
 * printed messages and the bytes of the resulting .xct file. The constructor switches into that
 * directory, and Dispose switches back and deletes it, so all file names here are relative.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace LLink.Tests
{
    // Runs LLink's Main as a user does, in a temporary folder of its own.
    public class LinkerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this keeps the working directory
        /// from before the switch.
        /// </summary>
        readonly String Home = Directory.GetCurrentDirectory();
        readonly String Dir = Directory.CreateTempSubdirectory("llink").FullName;

        public LinkerTests()
        {
            Directory.SetCurrentDirectory(Dir);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(Home);
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Writes a module's code bytes and its symbol file, one space-separated token per line,
        /// ending with a newline.
        /// </summary>
        static void Module(String name, Byte[] bin, String sym)
        {
            File.WriteAllBytes(name + ".bin", bin);
            File.WriteAllText(name + ".sym", sym.Replace(' ', '\n') + "\n");
        }

        /// <summary>
        /// Passes the arguments wrapped as the single string-array parameter and returns everything
        /// printed; the finally restores the old writer even if the linker throws.
        /// </summary>
        static String Run(params String[] args)
        {
            TextWriter Old = Console.Out;
            StringWriter Out = new StringWriter();
            Console.SetOut(Out);
            try
            {
                Assembly.Load("LLink").EntryPoint.Invoke(null, new Object[] { args });
            }
            finally
            {
                Console.SetOut(Old);
            }
            return Out.ToString();
        }

        // a: 4-byte absolute reference to far at 1, 2-byte relative reference to near at 5 (iaddress 7);
        // b: defines far = 0x01020300 and near = 2, both shifted by a's 8 bytes.
        static void TwoModules()
        {
            Module("a", new Byte[] { 0xAA, 0, 0, 0, 0, 0, 0, 0xBB }, "far 0 1 0 0 4 0 near 0 5 7 1 2 0");
            Module("b", new Byte[] { 1, 2, 3 }, "far 1 0 0 0 2 16909056 near 1 2 0 0 2 2");
        }

        /// <summary>
        /// far becomes 0x01020300 + 8 = 0x01020308, written big-endian at 1; near becomes 2 + 8 =
        /// 10, and 10 − 7 = 3 lands at 5 as 00 03; b's bytes follow.
        /// </summary>
        static readonly Byte[] TwoLinked = { 0xAA, 0x01, 0x02, 0x03, 0x08, 0x00, 0x03, 0xBB, 1, 2, 3 };

        [Fact]
        public void LinksModulesIntoFirstNamesXct()
        {
            TwoModules();
            Assert.Contains("a.xct created", Run("a", "b"));
            Assert.Equal(TwoLinked, File.ReadAllBytes("a.xct"));
        }

        [Fact]
        public void OutputOptionNamesTheXct()
        {
            TwoModules();
            Assert.Contains("prog.xct created", Run("a", "b", "-oprog"));
            Assert.Equal(TwoLinked, File.ReadAllBytes("prog.xct"));
            Assert.False(File.Exists("a.xct"));
        }

        [Fact]
        public void NoFileNamePrintsUsage()
        {
            Assert.Contains("Usage: LLink filename1 filename2 ... [-oFileName]", Run());
            // An option placed before any file name is still expected to give usage.
            Assert.Contains("Usage:", Run("-oprog", "a"));
        }

        [Fact]
        public void MissingFileWritesNothing()
        {
            TwoModules();
            // Removing only the symbol file is enough for b to count as missing.
            File.Delete("b.sym");
            Assert.Contains("b file(s) not found", Run("a", "b"));
            Assert.False(File.Exists("a.xct"));
        }

        [Fact]
        public void UndefinedNameIsReportedAndRestLinked()
        {
            Module("a", new Byte[4], "ghost 0 0 0 0 2 0 here 0 2 0 0 2 0 here 1 0 0 0 2 3");
            String Out = Run("a");
            Assert.Contains("ghost not found", Out);
            Assert.Contains("a.xct created", Out);
            // ghost's slot stays zero, while here, defined as 3 at base 0, fills bytes 2–3.
            Assert.Equal(new Byte[] { 0, 0, 0, 3 }, File.ReadAllBytes("a.xct"));
        }

        [Fact]
        public void BaseAddsUpOverModules()
        {
            Module("a", new Byte[2], "x 1 0 0 0 2 1");
            Module("b", new Byte[3], "y 1 0 0 0 2 0");
            Module("c", new Byte[2], "x 0 0 0 0 2 0");
            // c's base is 2 + 3 = 5, so its 2-byte reference to x (1 in a, at base 0) fills bytes
            // 5–6.
            Run("a", "b", "c");
            Assert.Equal(new Byte[] { 0, 0, 0, 0, 0, 0, 1 }, File.ReadAllBytes("a.xct"));
        }
    }
}
