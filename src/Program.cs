/*
 * Builds a merged ad-blocking hosts file from a fixed list of download sources and installs it at
 * the system hosts path or a chosen output file, or restores a saved backup. Main parses arguments
 * into Options, normalizes the output path and checks for administrator rights when the system
 * file is the target. It then either reverts or generates. Generation goes through
 * Generator.Generate into a temp file, which replaces the target only when Generate reports
 * success. For the system file, a backup is kept beside it and its permissions are carried over to
 * the new file.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;
using System.Xml.Serialization;
using AdBlockHostUpdater.HostFile;

namespace AdBlockHostUpdater
{
    class Program
    {
        /// <summary>
        /// ParseArgs uses this as the default output, forces it for --revert, and Options compares
        /// against it.
        /// </summary>
        public const string HostFileName = @"C:\Windows\System32\drivers\etc\hosts";
        /// <summary>
        /// This relative name is joined to the output file's folder, so the backup sits next to the
        /// hosts file it belongs to.
        /// </summary>
        private const string HostFileBackupName = "abhu_host.bak";

        private static void PrintInfo()
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("AdBlockHostUpdater");
            Console.ResetColor();
            Console.WriteLine("v.{0}, (c) 2016 Jane Doe, all rights reserved", Assembly.GetExecutingAssembly().GetName().Version);
            Console.WriteLine();
        }

        private static void PrintHelp()
        {
            Console.WriteLine("AdBlockHostUpdater downloads reliable host files and merges them into a single");
            Console.WriteLine("file.");
            Console.WriteLine("By default AdBlockHostUpdater overwrites the system wide hosts file.");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("AdBlockHostUpdater.exe [options]");
            Console.WriteLine();
            Console.WriteLine("--help               Display this help text");
            Console.WriteLine("--level [LEVEL]      Set the security level");
            Console.WriteLine("                     Higher security level includes more hosts");
            Console.WriteLine("                     Available levels: 0, 1, 2, 3");
            Console.WriteLine("                     [Default 0]");
            Console.WriteLine("--noninteractive     Don't ask to press return before exit");
            Console.WriteLine("--revert             Revert changes from the system hosts file");
            Console.WriteLine("--output [filename]  Set the hosts file output name");
            Console.WriteLine("                     [Default {0}]", HostFileName);
        }

        private static int Main(string[] args)
        {
            PrintInfo();
            // A null result means parsing already printed an error or the help text, so the
            // program only waits and returns -1.
            Options opt = ParseArgs(args);

            if (opt == null)
            {
                PressReturn(opt);
                return -1;
            }

            // A relative --output such as hosts.txt resolves against the current directory, which
            // gives a folder for the existence check and a path IsSystemHostsFile can compare.
            opt.OutputFile = Path.GetFullPath(opt.OutputFile);
            string outputDir = Path.GetDirectoryName(opt.OutputFile);
            bool systemHosts = opt.IsSystemHostsFile;

            // Both revert and update write to the system file, so the rights check comes before
            // either branch.
            if (systemHosts && !IsElevated())
            {
                Console.WriteLine("This program requires administrator priviliges, aborting");
                PressReturn(opt);
                return -1;
            }

            if (opt.Revert)
            {
                string backupName = Path.Combine(outputDir, HostFileBackupName);

                if (File.Exists(backupName))
                {
                    Console.WriteLine("Restoring original hosts file");

                    // The backup's permissions are captured before the move and reapplied after
                    // it. SetAccessRuleProtection(true, true) copies inherited rules in as
                    // explicit ones, so the whole rule set can be put on the restored file.
                    FileInfo finfo = new FileInfo(backupName);
                    FileSecurity fsec = finfo.GetAccessControl();
                    fsec.SetAccessRuleProtection(true, true);

                    // File.Move throws when the destination exists, so the current file is deleted
                    // first.
                    if (File.Exists(opt.OutputFile))
                    {
                        File.Delete(opt.OutputFile);
                    }

                    // Moving uses up the backup, so the next update makes a fresh one from
                    // whatever file is in place then.
                    File.Move(backupName, opt.OutputFile);

                    FileInfo moved = new FileInfo(opt.OutputFile);
                    moved.SetAccessControl(fsec);
                }
                else
                {
                    Console.WriteLine("Backup file not found, setting default hosts file");

                    // With no backup, Generate gets null sources, and only its boolean result is
                    // used here, to choose the exit code.
                    Task<bool> task = Generator.Generate(null, opt.OutputFile);

                    if (!task.Result)
                    {
                        PressReturn(opt);
                        return -1;
                    }
                }

                PressReturn(opt);
                return 0;
            }

            // This is reached only when not reverting. A missing folder aborts for the system
            // path, while a folder for a custom output path is created.
            if (!Directory.Exists(outputDir))
            {
                if (systemHosts)
                {
                    Console.WriteLine("Hosts file not found, aborting");
                    PressReturn(opt);
                    return -1;
                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(outputDir);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to create folder {0}", outputDir);
                        Console.WriteLine("{0}", ex.Message);
                        PressReturn(opt);
                        return -1;
                    }
                }
            }

            // These base sources are used at every level, including negative ones, and the blocks
            // below add more on top of them.
            Sources src = new Sources { List = new List<Source> {
                    new Source { Name = "adaway.org", Url = "http://adaway.org/hosts.txt" },
                    new Source { Name = "mvps.org", Url = "http://winhelp2002.mvps.org/hosts.txt" },
                    new Source { Name = "someonewhocares.org", Url = "http://someonewhocares.org/hosts/hosts" },
                    new Source { Name = "malwaredomainlist.com", Url = "http://www.malwaredomainlist.com/hostslist/hosts.txt" },
                    new Source { Name = "pgl.yoyo.org", Url = "http://pgl.yoyo.org/adservers/serverlist.php?hostformat=hosts&mimetype=plaintext" }
                }
            };

            // The levels add up: level 2 gets the 5 base sources plus 1 and then 2 more, 8 in
            // total. Any value above 3 behaves like 3, with 10 sources.
            if (opt.Level >= 1)
            {
                src.List.Add(new Source { Name = "hpHosts::ATS", Url = "http://hosts-file.net/ad_servers.txt" });
            }

            if (opt.Level >= 2)
            {
                src.List.Add(new Source { Name = "hpHosts::EMD", Url = "http://hosts-file.net/emd.txt" });
                src.List.Add(new Source { Name = "hpHosts::EXP", Url = "http://hosts-file.net/exp.txt" });
            }

            if (opt.Level >= 3)
            {
                src.List.Add(new Source { Name = "hpHosts::FSA", Url = "http://hosts-file.net/fsa.txt" });
                src.List.Add(new Source { Name = "hpHosts::GRM", Url = "http://hosts-file.net/grm.txt" });
            }

            // GetTempFileName creates an empty temp file, so the target is not touched until
            // Generate reports success.
            string tmpHostFile = Path.GetTempFileName();
            // Result blocks the console thread until the asynchronous generation finishes.
            Task<bool> genTask = Generator.Generate(src, tmpHostFile);

            if (genTask.Result)
            {
                Console.WriteLine("Copying hosts file");

                try
                {
                    FileSecurity fsec = null;

                    // Backup and permission handling apply only to the system file.
                    if (systemHosts)
                    {
                        // save current file permissions
                        if (File.Exists(opt.OutputFile))
                        {
                            FileInfo finfo = new FileInfo(opt.OutputFile);
                            fsec = finfo.GetAccessControl();
                            // Inherited rules become explicit, so the rules the hosts file had can
                            // be put onto the backup and onto the file moved in from the temp
                            // folder.
                            fsec.SetAccessRuleProtection(true, true);
                        }

                        string backupName = Path.Combine(outputDir, HostFileBackupName);
                        // The backup is written only once, so repeated updates keep the file that
                        // was there before the first update, not a generated one.
                        if (!File.Exists(backupName))
                        {
                            File.Copy(opt.OutputFile, backupName);

                            FileInfo backupFile = new FileInfo(backupName);
                            backupFile.SetAccessControl(fsec);
                        }
                    }

                    // This is the same delete-then-move as in the revert branch.
                    if (File.Exists(opt.OutputFile))
                    {
                        File.Delete(opt.OutputFile);
                    }

                    File.Move(tmpHostFile, opt.OutputFile);

                    // restore file permissions
                    if (fsec != null)
                    {
                        FileInfo newHostFile = new FileInfo(opt.OutputFile);
                        newHostFile.SetAccessControl(fsec);
                    }
                }
                catch (Exception ex)
                {
                    // A failure in the backup, delete, move or permission steps ends here, and the
                    // temp file is removed before exiting.
                    Console.WriteLine("Failed to copy hosts file");
                    Console.WriteLine("{0}", ex.Message);
                    File.Delete(tmpHostFile);
                    PressReturn(opt);
                    return -1;
                }

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Hosts file updated");
                Console.ResetColor();
            }
            else
            {
                // Generation failed, so the target was never touched and only the temp file is
                // discarded.
                File.Delete(tmpHostFile);
                PressReturn(opt);
                return -1;
            }

            PressReturn(opt);
            return 0;
        }

        private static void PressReturn(Options opt)
        {
            // Null options mean parsing failed before --noninteractive could take effect, so the
            // prompt is shown in that case too.
            if (opt == null || opt.Interactive)
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("Press RETURN to exit");
                Console.ResetColor();
                Console.ReadLine();
            }
        }

        private static bool IsElevated()
        {
            // This checks whether the current Windows identity is in the Administrators role.
            WindowsPrincipal wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Reads the arguments from left to right. An option that takes a value consumes the next
        /// argument by advancing i. A missing or bad value, an unknown option or --help returns
        /// null. When an option is repeated, its last value wins.
        /// </summary>
        private static Options ParseArgs(string[] args)
        {
            Options options = new Options { OutputFile = HostFileName };

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (arg.Equals("--output", StringComparison.InvariantCultureIgnoreCase))
                {
                    // This ensures a following argument exists: with just --output, Length is 1
                    // and i is 0, so the check fails.
                    if (i < (args.Length - 1))
                    {
                        options.OutputFile = args[++i];
                    }
                    else
                    {
                        Console.WriteLine("Missing argument for --output");
                        return null;
                    }
                }
                else if (arg.Equals("--level", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (i < (args.Length - 1))
                    {
                        int level = 0;

                        // Any integer is accepted. Negative values act like level 0, and values
                        // above 3 act like level 3.
                        if (int.TryParse(args[++i], out level))
                        {
                            options.Level = level;
                        }
                        else
                        {
                            Console.WriteLine("Invalid value for --level");
                            return null;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Missing argument for --level");
                        return null;
                    }
                }
                else if (arg.Equals("--revert", StringComparison.InvariantCultureIgnoreCase))
                {
                    options.Revert = true;
                }
                else if (arg.Equals("--noninteractive", StringComparison.InvariantCultureIgnoreCase))
                {
                    options.Interactive = false;
                }
                else if (arg.Equals("--help", StringComparison.InvariantCultureIgnoreCase))
                {
                    PrintHelp();
                    return null;
                }
                else
                {
                    Console.WriteLine("Unknown option {0}", arg);
                    return null;
                }
            }

            // Revert always targets the system hosts file, so any --output value is dropped
            // whatever the argument order.
            if (options.Revert)
            {
                options.OutputFile = HostFileName;
            }

            return options;
        }
    }
}
