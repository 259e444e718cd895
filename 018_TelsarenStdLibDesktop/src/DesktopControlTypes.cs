/*
 * Declares the shared enums and small interfaces that the desktop controls use. The enums cover
 * z-order moves, drop placement relative to a target, calendar hit-test regions, colour palette
 * tooltip formats, menu node kinds, and HTML viewer download states and error codes. The
 * interfaces are contracts for theme-change notification, audio output and clipboard access.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Devolutions.AvaloniaControls;
using Markdig;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop
{
        internal enum ControlZOrderDirection
        {
            Front,
            Forward,
            Backward,
            Back
        }

        internal enum DropPosition
        {
            Before,
            Onto,
            After
        }

        internal enum CalendarHitRegionKind
        {
            Date,
            TimeSlot,
            Item,
            PreviousPeriod,
            NextPeriod
        }

        internal enum ColourPaletteToolTipMode
        {
            ExactRgbaHex,
            NativeDisplayName
        }

        internal interface IApplicationThemeConsumer
        {
            void ApplicationThemeChanged();
        }

        internal enum DesktopMenuNodeKind
        {
            Menu,
            Item,
            Separator
        }

        internal enum HTMLViewerDownloadStateValue
        {
            Pending,
            Downloading,
            Completed,
            Cancelled,
            Failed
        }

        /// <summary>
        /// None is the first member, so it is also the default value of this enum.
        /// </summary>
        internal enum HTMLViewerDownloadErrorValue
        {
            None,
            Network,
            AccessDenied,
            DiskFull,
            Interrupted,
            InvalidDestination,
            TooManyDownloads,
            Unsupported,
            Unknown
        }

        /// <summary>
        /// Extends IDisposable, so whoever creates an output device must dispose it once playback
        /// is no longer needed.
        /// </summary>
        internal interface IAudioOutputDevice : IDisposable
        {
            bool IsPlaying { get; }

            void Start();

            void Stop();
        }

        internal interface IClipboardBridge
        {
            /// <summary>
            /// The return type is nullable, so callers must handle a null result rather than assume
            /// text is present.
            /// </summary>
            string? TryGetText();

            void SetText(string text);

            PictureState TryGetPicture();

            void SetPicture(PictureState picture);

            void Clear();
        }

}
