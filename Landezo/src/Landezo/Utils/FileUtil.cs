using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace Landezo.Utils
{
    class FileUtil
    {
        /// <summary>
        /// BaseDir is computed only on the first access and cached. The two statics are not
        /// synchronized.
        /// </summary>
        private static bool _firstTry = true;
        private static string _baseDir = null;

        /// <summary>
        /// inserts actual date and time in front of filename
        /// </summary>
        /// <param name="name">filename</param>
        /// <returns>filename + time</returns>
        public static string FileNameWithTime(string name)
        {
            // DateTime.Now is formatted with the current culture, so the pattern of the result
            // depends on the machine.
            string s = DateTime.Now.ToString() + "_" + App.Product.ToLower() + "_" + name;
            // überall ein '_' einfügen
            s = s.Replace(" ", "_");
            // Spaces become '_', and ':', '.' and '/' become '-', which makes the name valid as a
            // file name. Note that this also replaces a dot in name, such as one before an
            // extension.
            var replacements = new[] {":", ".", "/"};
            foreach (var replacement in replacements)
            {
                s = s.Replace(replacement, "-");
            }

            return s;
        }
        
        public static string BaseDir 
        {
            get 
            {
                if (_firstTry)
                {
                    _firstTry = false;
                    try
                    {
                        _baseDir = AppDomain.CurrentDomain.BaseDirectory;
                        // Build output subfolders are removed from the path so that a development
                        // run resolves to the project folder. The plain Debug entry comes after
                        // its longer variants, because otherwise it would cut them apart.
                        _baseDir = _baseDir.Replace(@"\bin\Debug_SI", "");
                        _baseDir = _baseDir.Replace(@"\bin\Debug_EH", "");
                        _baseDir = _baseDir.Replace(@"\bin\Debug_Minoto", "");
                        _baseDir = _baseDir.Replace(@"\bin\Debug", "");
                        _baseDir = _baseDir.Replace(@"\bin\x86\Debug", "");
                        // The SDK build puts the framework folder below bin\Debug: the cut name does
                        // not exist then, and the output folder, which holds the data files, is kept.
                        if (!Directory.Exists(_baseDir))
                            _baseDir = AppDomain.CurrentDomain.BaseDirectory;
                        // The result has no trailing backslash, so callers must add the separator
                        // themselves.
                        if (_baseDir.EndsWith("\\"))
                        {
                            _baseDir = _baseDir.Remove(_baseDir.Length - 1);
                        }
                    }
                    catch (Exception)
                    {
                        _baseDir = @".";
                    }
                }

                return _baseDir;
            }
        }


        /// <summary>
        /// Reads the given file, returns the text of the file and uses the correct encoding for the text of the file.
        /// </summary>
        /// <param name="inputFileName">The name of the file to read.</param>
        /// <returns>The contents of the file.</returns>
        public static string GetFileTextFromUtf8WithoutBomOrAnsiEncoding(string inputFileName)
        {
            var sb = new StringBuilder(); // decoder will call StringBuilder::Append

            var bytes = File.ReadAllBytes(inputFileName);
            var decoder = Encoding.UTF8.GetDecoder();
            // With the exception fallback, any invalid UTF-8 sequence throws instead of being
            // replaced. That exception is the signal to fall back to the system ANSI code page.
            // (Encoding.Default is UTF-8 on .NET; the start registers the code pages.)
            decoder.Fallback = new DecoderExceptionFallback();
            try
            {
                var chars = new char[decoder.GetCharCount(bytes, 0, bytes.Length, true)];
                decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
                Array.ForEach(chars, c => sb.Append(c));
            }
            catch (DecoderFallbackException ex)
            {
                var decoder2 = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage).GetDecoder();
                decoder2.Fallback = new DecoderExceptionFallback();
                try
                {
                    var chars = new char[decoder2.GetCharCount(bytes, 0, bytes.Length, true)];
                    decoder2.GetChars(bytes, 0, bytes.Length, chars, 0);
                    Array.ForEach(chars, c => sb.Append(c));
                }
                catch (DecoderFallbackException ex2)
                {
                    // When both decodings fail, an empty string is returned and only a trace entry
                    // is left.
                    Trace.TraceError("unknown encoding of file: "+ inputFileName);
                }
            }
            var res = sb.ToString();
            return res;
        }
    }
}
