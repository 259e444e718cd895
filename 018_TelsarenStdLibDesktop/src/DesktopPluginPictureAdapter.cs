/*
 * Converts pictures between the VM's Desktop picture instances and TelsarenPictureFrame pixel
 * buffers. Import flushes the picture's graphics and then, on the UI thread, snapshots its bitmap.
 * It copies the snapshot's premultiplied BGRA pixels into a newly allocated image and swaps the
 * channels to RGBA in place. Export copies a frame's pixels into a BGRA byte array, wraps them in
 * an Avalonia Bitmap on the UI thread, and builds a new VM picture value from it. Each direction
 * disposes what it allocated if a later step throws.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Loader;
using Telsaren.VM;
using System;

namespace Telsaren.StdLib.Desktop;

public sealed class DesktopPluginPictureAdapter : IPluginPictureAdapter
{
    /// <summary>
    /// The VM that Export passes to PictureMethods to create new picture values.
    /// </summary>
    private Telsaren.VM.VM _vm;

    public DesktopPluginPictureAdapter( Telsaren.VM.VM vm )
    {
        _vm = vm;
    }

    public TelsarenPictureFrame Import( TelsarenInstance picture )
    {
        // Only pictures set up by the Desktop runtime have state; any other instance throws here,
        // before the UI thread is involved.
        var state = PictureMethods.GetState( picture ) ?? throw new InvalidOperationException( "Picture has not been initialised in the Desktop runtime." );
        PictureMethods.FlushGraphics( state );
        return Dispatcher.UIThread.Invoke( () =>
        {
            var bitmap = PictureMethods.CreateBitmapSnapshot( state ) ?? throw new InvalidOperationException( "Picture has no rendered bitmap." );
            // The snapshot may be the picture's own loaded bitmap or render target, which the
            // state keeps using; only a distinct copy is disposed in the finally block.
            var ownsBitmap = !ReferenceEquals( bitmap, state.LoadedBitmap ) && !ReferenceEquals( bitmap, state.RenderTarget );
            try
            {
                var size = bitmap.PixelSize;
                var image = TelsarenPicturePixels.AllocateImport( size.Width, size.Height );
                try
                {
                    using var lease = image.OpenWrite();
                    lease.Pin( ( address, _ ) =>
                    {
                        // Row stride is four bytes per pixel, so a width of 100 gives 400 bytes;
                        // checked makes an overflowing width throw instead of wrapping.
                        PictureMethods.CopyBitmapPixels( bitmap, address, checked( size.Width * 4 ), PixelFormat.Bgra8888, AlphaFormat.Premul );
                    } );
                    // The bitmap is read as BGRA, so the bytes are reordered to RGBA after the
                    // copy.
                    lease.Write( bytes => TelsarenPicturePixels.BgraToRgbaInPlace( bytes, size.Width, size.Height ) );
                    return new TelsarenPictureFrame( image, state.ScaleFactor );
                }
                catch
                {
                    // The image leaves this method only on success; on any failure it is disposed
                    // here and the exception rethrown.
                    image.Dispose();
                    throw;
                }
            }
            finally
            {
                if ( ownsBitmap )
                {
                    bitmap.Dispose();
                }
            }
        } );
    }

    public TelsarenInstance Export( TelsarenPictureFrame frame )
    {
        ArgumentNullException.ThrowIfNull( frame );
        var layout = frame.Image.Descriptor;
        // Four bytes per pixel, so a 640 by 480 frame needs 1,228,800 bytes; checked throws if the
        // product overflows.
        var bytes = new byte[ checked( layout.Width * layout.Height * 4 ) ];
        using ( var lease = frame.Image.OpenRead() )
        {
            lease.Read( source => TelsarenPicturePixels.CopyToBgra( source, layout, bytes.AsSpan() ) );
        }
        var bitmap = Dispatcher.UIThread.Invoke( () =>
        {
            // Pinning keeps the array's address fixed while the Bitmap is built from it; the
            // handle is freed in finally right after construction.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc( bytes, System.Runtime.InteropServices.GCHandleType.Pinned );
            try
            {
                // 96 DPI is the base, so a scale factor of 2 gives 192 DPI on both axes.
                var dpi = 96d * frame.ScaleFactor;
                return new Bitmap(
                    Avalonia.Platform.PixelFormat.Bgra8888,
                    Avalonia.Platform.AlphaFormat.Premul,
                    handle.AddrOfPinnedObject(),
                    new Avalonia.PixelSize( layout.Width, layout.Height ),
                    new Vector( dpi, dpi ),
                    layout.Width * 4 );
            }
            finally
            {
                handle.Free();
            }
        } );
        try
        {
            var state = PictureMethods.CreateStateFromBitmap( bitmap, frame.ScaleFactor );
            var value = PictureMethods.CreatePictureValue( _vm, state );
            return value.AsObject;
        }
        catch
        {
            // If the state or picture value cannot be created, the new bitmap is disposed and the
            // exception rethrown.
            bitmap.Dispose();
            throw;
        }
    }
}
