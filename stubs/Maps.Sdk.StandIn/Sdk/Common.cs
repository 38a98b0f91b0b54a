// Stand-in for the MAPS SDK's common libraries (Maps.Common.*): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;

namespace Maps.Common
{
    public enum MicroscopeConnectionState
    {
        Disconnected,
        Ready
    }
}

namespace Maps.Common.Types
{
    /// <summary>A length as MAPS layers give it, in metres.</summary>
    public struct Length
    {
        public Length(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }
    }

    /// <summary>A stage position, in metres.</summary>
    public struct StagePosition
    {
        public StagePosition(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    /// <summary>The pixel format of a layer: the bits per pixel of a WPF pixel format.</summary>
    public struct LayerPixelFormat
    {
        public LayerPixelFormat(int bitsPerPixel)
        {
            BitsPerPixel = bitsPerPixel;
        }

        public int BitsPerPixel { get; }

        public static implicit operator LayerPixelFormat(System.Windows.Media.PixelFormat format) => new LayerPixelFormat(format.BitsPerPixel);
    }
}

namespace Maps.Common.Extensions
{
    public static class CommonExtensions
    {
        public static bool ToBoolean(this string value)
        {
            switch (value?.Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                    return true;
                case "0":
                case "false":
                case "no":
                    return false;
                default:
                    throw new FormatException($"\"{value}\" is not a boolean.");
            }
        }

        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            return attribute?.Description ?? value.ToString();
        }

        public static string GetNestedExceptionMessages(this Exception exception)
        {
            var messages = new List<string>();
            for (var e = exception; e != null; e = e.InnerException)
            {
                messages.Add(e.Message);
            }

            return string.Join(Environment.NewLine, messages);
        }

        public static Fei.Types.Length ToFeiType(this Length length)
        {
            return new Fei.Types.Length(length.Meters, Fei.Types.LinearUnit.Meters);
        }

        public static Fei.Types.Point ToBaseType(this StagePosition position)
        {
            return new Fei.Types.Point(new Fei.Types.Length(position.X, Fei.Types.LinearUnit.Meters),
                                            new Fei.Types.Length(position.Y, Fei.Types.LinearUnit.Meters));
        }
    }
}

namespace Maps.Common.Utils
{
    public static class RenderingConstants
    {
        public const int Max16BitPixelFormatSize = 16;
        public const int Max32BitPixelFormatSize = 32;
        public const int Max16BitPixelValue = ushort.MaxValue;
        public const int Max8BitPixelValue = byte.MaxValue;
    }

    public static class ImageUtilities
    {
        /// <summary>Reads the size and bits per pixel of an uncompressed grayscale TIFF file from its first directory.</summary>
        public static bool GetImageParameters(string path, out int width, out int height, out LayerPixelFormat pixelFormat)
        {
            width = height = 0;
            pixelFormat = default;
            var data = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            if (data.Length < 8 || (data[0] != 'I' && data[0] != 'M'))
            {
                return false;
            }

            int Read(long offset, int size) => Enumerable.Range(0, size).Sum(i => data[offset + i] << 8 * (data[0] == 'I' ? i : size - 1 - i));
            var directory = Read(4, 4);
            for (var i = 0; i < Read(directory, 2); i++)
            {
                var entry = directory + 2 + i * 12;
                var value = Read(entry + 8, Read(entry + 2, 2) == 3 ? 2 : 4);
                switch (Read(entry, 2))
                {
                    case 256: width = value; break;
                    case 257: height = value; break;
                    case 258: pixelFormat = new LayerPixelFormat(value); break;
                }
            }

            return true;
        }
    }
}

namespace Maps.Common.Services
{
    /// <summary>The services MAPS hands to its plug-ins; the host sets <see cref="Current"/>.</summary>
    public static class MapsServices
    {
        public static IServiceLocator Current { get; set; }

        public static T GetService<T>() where T : class => Current?.GetService<T>();

        public static IEnumerable<T> GetServices<T>() where T : class => Current?.GetServices<T>() ?? Enumerable.Empty<T>();
    }
}

namespace Maps.Common.Services.Logging
{
    public enum Originator
    {
        MAPSPlugin
    }

    public interface ILoggingService
    {
        void LogInfo(string message, Originator originator);
        void LogWarning(string message, Originator originator, Exception exception);
        void LogError(string message, Originator originator, Exception exception);
    }
}

namespace Maps.Common.PerseusBase
{
    public enum JobState
    {
        Stopped,
        Starting,
        Running,
        Stopping,
        Done,
        Busy
    }

    public interface IJob
    {
        string DisplayName { get; set; }
        Guid PluginGuid { get; }
        JobState JobState { get; set; }
        double Progress { get; set; }
        bool CanBeStarted { get; }
        string ErrorMessage { get; }
    }

    public interface IPersistableJob : IJob
    {
    }

    public interface IJobEngine
    {
        Guid EngineGuid { get; }
        JobState State { get; }
        double Progress { get; }
        bool CanStart { get; set; }
        IJob CurrentJob { get; }
        event EventHandler StateChanged;
        event EventHandler Completed;
        event EventHandler<WarningEventArgs> Warning;
        event EventHandler<JobErrorEventArgs> Error;
        bool CanServeJob(IJob job);
        void Start(IJob job);
        void Stop();
    }

    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job)
        {
            Job = job;
        }

        public IJob Job { get; }
    }

    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string warning, bool showToUser)
        {
            Warning = warning;
            ShowToUser = showToUser;
        }

        public string Warning { get; }
        public bool ShowToUser { get; }
    }

    public class JobErrorEventArgs : EventArgs
    {
        private readonly Exception exception;

        public JobErrorEventArgs(Exception exception)
        {
            this.exception = exception;
        }

        public Exception GetException() => exception;
    }
}
