// Part of the Amira-Avizo2D stand-in (a plain stand-in for the Amira-Avizo2D application): listens on a port for
// the Tcl commands MAPS sends, answers each one with "app send" to the host and port the command names, and runs the
// .a2d scripts it is asked to load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Avizo2DStandIn
{
    public class Avizo2DOptions
    {
        public int Port { get; set; }
        public string Version { get; set; } = "2022.1";
        public int MaxResolution { get; set; } = 8192;
        public string InputType { get; set; } = "Single";
        public bool CombinedCsv { get; set; }
        public string Unit { get; set; } = "um";
        /// <summary>The measure groups; none makes getMeasureGroups fail.</summary>
        public IList<string> MeasureGroups { get; set; } = new List<string> { "Basic Analysis", "Standard Shape Analysis" };
        /// <summary>How long a recipe takes to run.</summary>
        public TimeSpan RecipeDuration { get; set; }
    }

    public sealed class Avizo2DServer : IDisposable
    {
        private static readonly Regex sendTo = new Regex(@"app send \S+ (\S+) (\d+);?\s*$");
        private static readonly Regex getInfo = new Regex(@"\[a2d getInfo (\w+)\]");
        private static readonly Regex fileExists = new Regex(@"\[file exists \[file normalize (.+?)\]\]");
        private static readonly Regex load = new Regex("^load \"(.*)\"$");
        private readonly Avizo2DOptions options;
        private readonly TcpListener listener;
        private readonly Thread thread;

        public Avizo2DServer(Avizo2DOptions options)
        {
            this.options = options;
            listener = new TcpListener(IPAddress.Any, options.Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            thread = new Thread(Serve) { IsBackground = true, Name = "Amira-Avizo2D stand-in" };
            thread.Start();
        }

        public int Port { get; }

        /// <summary>Raised with each command received and the answer sent (null when none).</summary>
        public event Action<string, string> CommandAnswered;

        public void Dispose()
        {
            listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                string command;
                try
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                    {
                        command = reader.ReadToEnd().Trim();
                    }
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Answer(command));
            }
        }

        private void Answer(string command)
        {
            string answer = null;
            try
            {
                var loadMatch = load.Match(command);
                if (loadMatch.Success)
                {
                    var script = Unescape(loadMatch.Groups[1].Value);
                    var run = new RecipeScript(script);
                    Thread.Sleep(options.RecipeDuration);
                    run.Run();
                    answer = "OK " + script;
                    Send(answer, run.ReplyHost, run.ReplyPort);
                    return;
                }

                var target = sendTo.Match(command);
                if (!target.Success)
                {
                    return;
                }

                answer = Evaluate(command);
                Send(answer, target.Groups[1].Value, int.Parse(target.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Amira-Avizo2D stand-in: '{command}' failed: {e.Message}");
            }
            finally
            {
                CommandAnswered?.Invoke(command, answer);
            }
        }

        private string Evaluate(string command)
        {
            if (command.Contains("[app version]"))
            {
                return options.Version;
            }

            if (command.Contains("a2d getMeasureGroups"))
            {
                return options.MeasureGroups.Count == 0
                    ? "-1"
                    : string.Join(" ", options.MeasureGroups.Select(g => g.Contains(" ") ? "{" + g + "}" : g));
            }

            var exists = fileExists.Match(command);
            if (exists.Success)
            {
                return File.Exists(Path.GetFullPath(Unescape(exists.Groups[1].Value))) ? "1" : "0";
            }

            var info = getInfo.Match(command);
            switch (info.Success ? info.Groups[1].Value : null)
            {
                case "maxResLimitation":
                    return options.MaxResolution.ToString(CultureInfo.InvariantCulture);
                case "inputTypeSupported":
                    return options.InputType;
                case "combinedCSVSupported":
                    return options.CombinedCsv ? "1" : "0";
                case "units":
                    return options.Unit;
                default:
                    throw new InvalidOperationException("unknown command");
            }
        }

        private static void Send(string answer, string host, int port)
        {
            using (var client = new TcpClient(host, port))
            {
                var data = Encoding.UTF8.GetBytes(answer);
                client.GetStream().Write(data, 0, data.Length);
            }
        }

        /// <summary>Tcl backslash substitution.</summary>
        internal static string Unescape(string value) => Regex.Replace(value, @"\\(.)", "$1");
    }
}
