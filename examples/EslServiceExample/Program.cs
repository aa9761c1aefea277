/*
 * Splits the command line into one or more service calls separated by "+" and runs them in order
 * against one EslService while the engine is started, printing each result as indented JSON. The
 * engine is stopped in a finally block, so it also stops after a failed call. Any exception,
 * including the ArgumentException that carries the usage text for an unknown command or a missing
 * argument, skips the remaining calls, is written to stderr and gives exit code 1.
 */
using Mivanix.EslControl;
using Newtonsoft.Json;
using System;
using System.IO;

namespace EslServiceExample
{
    /// <summary>
    /// Starts the ESL engine as the server does, calls one EslService method with the arguments
    /// given on the command line, prints the result as JSON and stops the engine again.
    /// </summary>
    static class Program
    {
        const string Usage =
            "Usage: EslServiceExample.exe <command> [arguments]\n" +
            "  GetEsls | GetEslInfo mac_or_id\n" +
            "  GetLink mac_or_id | AddLink mac product_id [layer] | DeleteLink mac_or_id | UnlinkEsl mac\n" +
            "  GetProduct article\n" +
            "  GetBaseStations | AddEbs mac ip port variant | GetEbsInfo mac | RemoveEbs mac\n" +
            "  SetEbsProperty mac property value | GetEbsProperty mac property | DiscoverEbs\n" +
            "  FileUpload path | FileRemove filename\n" +
            "  ExecuteAction action [param] | SetEslProperty mac property [args] | GetEslProperty mac property\n" +
            "Calls separated by + run one after the other in the same engine; Wait ms pauses between them.";

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            EslController.Init(true);
            if (!EslController.Start(true, typeof(Program).Assembly.GetName().Version.ToString()))
            {
                Console.Error.WriteLine("ESL Controller did not start");
                return 1;
            }

            int exitCode = 0;
            try
            {
                var service = new EslService();
                // Example: "GetEsls + Wait 500 + GetBaseStations" is six tokens; the "+" at 1
                // gives the segment [GetEsls], start moves to 2 and the "+" at 4 gives [Wait,
                // 500], then start 5 finds no "+", so end is 6 and [GetBaseStations] runs last.
                for (int start = 0, end; start < args.Length; start = end + 1)
                {
                    end = Array.IndexOf(args, "+", start);
                    if (end < 0)
                        end = args.Length;
                    object result = Call(service, args.Skip(start).Take(end - start).ToArray());
                    // A null result, such as the one from Wait, prints a placeholder instead of
                    // JSON.
                    Console.WriteLine(result == null ? "(no result)" : JsonConvert.SerializeObject(result, Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                exitCode = 1;
            }
            finally
            {
                // Reached only when Start succeeded, because a failed start returns before the
                // try.
                EslController.Stop();
            }
            return exitCode;
        }

        static object Call(EslService service, string[] args)
        {
            // A required argument that is missing throws the usage text, which Main prints.
            string Arg(int i) => i < args.Length ? args[i] : throw new ArgumentException(Usage);

            // Commands match without regard to case, and optional arguments default to "".
            switch (args[0].ToLowerInvariant())
            {
                case "getesls": return service.GetEsls();
                case "geteslinfo": return service.GetEslInfo(Arg(1));
                case "getlink": return service.GetLink(Arg(1));
                case "addlink": return service.AddLink(Arg(1), Arg(2), args.Length > 3 ? args[3] : "");
                case "deletelink": return service.DeleteLink(Arg(1));
                case "unlinkesl": return service.UnlinkEsl(Arg(1));
                case "getproduct": return service.GetProduct(Arg(1));
                case "getbasestations": return service.GetBaseStations();
                case "addebs": return service.AddEbs(Arg(1), Arg(2), Arg(3), Arg(4));
                case "getebsinfo": return service.GetEbsInfo(Arg(1));
                case "removeebs": return service.RemoveEbs(Arg(1));
                case "setebsproperty": return service.SetEbsProperty(Arg(1), Arg(2), Arg(3));
                case "getebsproperty": return service.GetEbsProperty(Arg(1), Arg(2));
                case "discoverebs": return service.DiscoverEbs();
                case "fileupload":
                    // The file is read from the given path but uploaded under its bare file name;
                    // the stream is disposed once FileUpload returns.
                    using (FileStream stream = File.OpenRead(Arg(1)))
                        return service.FileUpload(Path.GetFileName(Arg(1)), stream);
                case "fileremove": return service.FileRemove(Arg(1));
                case "executeaction": return service.ExecuteAction(Arg(1), args.Length > 2 ? args[2] : "");
                // Every argument after the property name is passed on, so the array may be empty.
                case "seteslproperty": return service.SetEslProperty(Arg(1), Arg(2), args.Skip(3).ToArray());
                case "geteslproperty": return service.GetEslProperty(Arg(1), Arg(2));
                // Blocks the current thread; a value that is not a number throws a
                // FormatException, which ends the run with exit code 1.
                case "wait": Thread.Sleep(int.Parse(Arg(1))); return null;
                default: throw new ArgumentException(Usage);
            }
        }
    }
}
