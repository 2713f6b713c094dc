/*
 * Fills a text template once per CSV record and writes each result to its own file in an output
 * folder. Main reads the options, checks the output folder and template, loads the template text
 * and encoding, then reads the CSV line by line. Main keeps the header row and hands each record
 * to ReplaceinTemplate. Options and template data live in static fields that Main sets before the
 * first ReplaceinTemplate call, which reads them to build the filename and substitute
 * placeholders.
 */
using System;
using System.Text;
using System.IO;


namespace FilesFromCSV
{
    class Program
    {
        static string template = "";
        static string filenamefield = "";
        static string outpath = "";
        static string template_text = "";
        static string extention = "";
        /// <summary>
        /// Replaced by the template reader's detected encoding, which is then used both for the
        /// writability probe and for every output file.
        /// </summary>
        static System.Text.Encoding templateencoding = System.Text.Encoding.Default ;
        /// <summary>
        /// Set only by the exact argument "-HDR=NO"; any other value, including "-HDR=no", keeps
        /// the first CSV line as header.
        /// </summary>
        static bool noheader = false;

        static void Main(string[] args)
        {
            string csv_path = "";
            Console.WriteLine("copyright © 2010 Alex Sample"); Console.WriteLine();
            char delimiter = ';';

            if (args.Length < 1)
            {
                Console.WriteLine("-HDR=[YES/NO] : csv file has a header or not"); 
                Console.WriteLine("-D=[,;] : Delimiter used in csv file"); 
                Console.WriteLine("-csv=[path to csv file] : CSV file to use"); 
                Console.WriteLine("-template=[path to template file] : template to generate files with"); 
                Console.WriteLine("-filenamefield=[fieldindex or fieldname] : filename from fieldid or fieldname if we are using header"); 
                Console.WriteLine("-outpath=[path] : path where the generated files goes"); 
                Console.WriteLine("-ext=[extention] : tells which extention the generated files should have");
                return;
            }
            // Each argument goes to the first branch whose text it contains, and a repeated option
            // overwrites the earlier one; arguments without a leading dash are ignored.
            foreach (string s in args) {
                if (s.StartsWith("-"))
                {
                    if (s == "-HDR=NO")
                        noheader = true;
                    else if (s.Contains("-D="))
                        delimiter = s[3];
                    else if (s.Contains("-csv="))
                        csv_path = s.Substring(5);
                    else if (s.Contains("-template="))
                        template = s.Substring(10);
                    else if (s.Contains("-filenamefield="))
                        filenamefield = s.Substring(15);
                    else if (s.Contains("-outpath="))
                        outpath = s.Substring(9);
                    else if (s.Contains("-ext="))
                        extention = s.Substring(5);
                }
            }
            if (extention == "")
                extention = Path.GetExtension(template);
            Console.WriteLine("-Settings:");
            Console.WriteLine("--Using headerline:{0}",(!noheader).ToString());
            Console.WriteLine("--Delimiter:{0}",delimiter);
            Console.WriteLine("--Templatepath:{0}",template);
            Console.WriteLine("--Filename from field:{0}",filenamefield);
            Console.WriteLine("--Outputpath:{0}",outpath);
            Console.WriteLine("--Filenameextention:{0}",extention);

            if (!Directory.Exists(outpath))
            {
                Console.WriteLine("Path {0} doesn't exist",outpath);
                return;
            }
            // Later filename building and the containment check in ReplaceinTemplate rely on this
            // trailing separator.
            if (!outpath.EndsWith(Path.DirectorySeparatorChar)) outpath += Path.DirectorySeparatorChar;
            if (filenamefield.Length < 1) Console.WriteLine("There is no -filenamefield parameter specified");

            if (!File.Exists(template))
            {
                Console.WriteLine("Path {0} doesn't exist",template);
                return;
            }
            using (StreamReader tr = new StreamReader(template, Encoding.Default,true))
            {
                // The template's detected encoding (BOM or Encoding.Default) is reused for every
                // output file; the mark is detected on the first read, so it is taken after it.
                template_text = tr.ReadToEnd();
                templateencoding = tr.CurrentEncoding;
                tr.Close();
            }

            using (StreamReader sr = new StreamReader(csv_path, Encoding.Default, true))
            {
                string line;
                int zeile = 0;
                string[] header = null;
                while ((line = sr.ReadLine()) != null)
                {
                    // With a header, line 0 is only the header; zeile still counts it, and the
                    // -Records total leaves it out.
                    if (!noheader && zeile == 0)
                        header = line.Split(delimiter);
                    else
                    {
                        string[] fields = line.Split(delimiter);
                        ReplaceinTemplate(ref fields, ref header, (zeile+1));
                    }

                    Console.WriteLine();
                    zeile++;
                }
                Console.WriteLine("-Records:{0}", header == null ? zeile : zeile - 1);

                sr.Close();
            }
        }

        static private void ReplaceinTemplate(ref string[] fields, ref string[] headerfields, int idx)
        {
            if (!(template_text == null))
            {
                // Main has ended outpath with the folder separator, so the record's filename is
                // built inside that folder.
                string filename = outpath;
                if (filename.EndsWith(Path.DirectorySeparatorChar))
                {
                    try
                    {
                        // A numeric -filenamefield is a 1-based column: "2" takes fields[1]. A
                        // non-numeric or empty value throws FormatException, and a column beyond
                        // the record throws IndexOutOfRangeException, and both lead to the
                        // fallbacks below.
                        filename += fields[System.Convert.ToInt32(filenamefield) - 1];
                    }
                    catch
                    {
                        if (!noheader)
                        {
                            if (filenamefield != "")
                            {
                                int k = 0;
                                // Every header column whose name matches appends its field, so
                                // duplicate header names concatenate several values into one
                                // filename; a column the record is too short for adds nothing.
                                foreach (string hf in headerfields)
                                {
                                    if (hf == filenamefield && k < fields.Length)
                                        filename += fields[k];
                                    k++;
                                }
                            }
                            else
                            {
                                Console.WriteLine("-using index as filename");
                                // Both index branches give the record's 1-based position among
                                // data lines, so the third record becomes "3" plus the extension.
                                if (noheader) filename += idx.ToString();
                                else
                                filename += (idx - 1).ToString();
                            }
                        }
                        else
                        {
                            Console.WriteLine("-using index as filename");
                            if (noheader) filename += idx.ToString();
                            else
                                filename += (idx - 1).ToString();
                        }
                    }
                }
                filename += extention;
                if (outpath.EndsWith(Path.DirectorySeparatorChar))
                {
                    try
                    {
                        string basePath = Path.GetFullPath(outpath);
                        string fullname = Path.GetFullPath(filename);
                        // The resolved name must start with the resolved output folder and be
                        // longer than it, so a field like "..\x" that leaves the folder, or an
                        // empty name resolving to the folder itself, skips the record.
                        if (!fullname.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || fullname.Length <= basePath.Length)
                        {
                            Console.WriteLine("Filename {0} is outside of {1}", filename, outpath);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        return;
                    }
                }
                // Taken before the probe, because the probe creates and then deletes the file and
                // would hide an earlier file at this name.
                bool alreadyexists = File.Exists(filename);
                bool iswritable=false;
                try
                {
                    // Creating the file with overwrite enabled truncates any existing content; it
                    // is deleted again right away and only rewritten if the probe succeeded.
                    using (TextWriter probe = new StreamWriter(filename,false,templateencoding))
                    {
                        probe.Close();
                        File.Delete(filename);
                        iswritable = true;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                if (iswritable)
                {
                    int k = 0;
                    string text = template_text;
                    foreach (string field in fields)
                    {
                        string value = field;
                        // Only one matching pair style is stripped, and TrimEnd/TrimStart remove
                        // every repeated quote at each end, so "\"\"Ann\"\"" becomes Ann.
                        if (value.EndsWith("\"") && value.StartsWith("\""))
                        {
                            value = value.TrimEnd(new char[] { '"' });
                            value = value.TrimStart(new char[] { '"' });
                        }else if (value.EndsWith("'") && value.StartsWith("'"))
                        {
                            value = value.TrimEnd(new char[] { '\'' });
                            value = value.TrimStart(new char[] { '\'' });
                        }
                        k++;
                        {
                            try
                            {
                                // With no header, headerfields is null, and a record longer than
                                // the header indexes past it; both throw and are swallowed so only
                                // the numeric placeholder is applied for that field.
                                text = text.Replace("%" + headerfields[k - 1] + "%", value);
                                Console.WriteLine("-replace {0} with {1}", "%" + headerfields[k - 1] + "%", value);

                            }
                            catch{}
                            // Each field is substituted twice, by name and by 1-based position:
                            // header "name;city" with record "Ann;Rome" replaces %name% and %1%
                            // with Ann, then %city% and %2% with Rome. Replacements apply to the
                            // already-changed text, so a value containing a later placeholder is
                            // replaced too.
                            text = text.Replace("%" + k.ToString() + "%", value);
                            Console.WriteLine("-replace {0} with {1}", "%" + k.ToString() + "%", value);
                        }
                    }
                    if (alreadyexists)
                    {
                        // Reports that a file already existed at this name before this record; the
                        // write below still overwrites it.
                        Console.WriteLine("Index nicht eindeutig");
                    }
                    Console.WriteLine("Writing:{0}",filename);
                    using (TextWriter writer = new StreamWriter(filename, false,templateencoding))
                    {
                        writer.Write(text);
                        writer.Close();
                    }
                }
            }
        }


    }
}
