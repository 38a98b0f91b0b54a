// Entry point of the Amira-Avizo2D stand-in (a plain stand-in for the Amira-Avizo2D application).
// Usage: Avizo2DStandIn.exe --port N [--version 2022.1] [--max-resolution 8192] [--input Single|Multiple]
//        [--combined-csv true|false] [--unit um] [--recipe-seconds 0]
//        [--measure-groups "Basic Analysis;Standard Shape Analysis"]
using System;
using System.Linq;
using System.Threading;

namespace Avizo2DStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Avizo2DOptions();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(value); break;
                    case "--version": options.Version = value; break;
                    case "--max-resolution": options.MaxResolution = int.Parse(value); break;
                    case "--input": options.InputType = value; break;
                    case "--combined-csv": options.CombinedCsv = bool.Parse(value); break;
                    case "--unit": options.Unit = value; break;
                    case "--recipe-seconds": options.RecipeDuration = TimeSpan.FromSeconds(double.Parse(value)); break;
                    case "--measure-groups": options.MeasureGroups = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList(); break;
                    default:
                        Console.Error.WriteLine($"Unknown option {args[i]}");
                        return 2;
                }
            }

            using (var server = new Avizo2DServer(options))
            {
                server.CommandAnswered += (command, answer) => Console.WriteLine($"> {command}{Environment.NewLine}< {answer}");
                Console.WriteLine($"Amira-Avizo2D stand-in {options.Version} listening on port {server.Port}.");
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
