/*
 * Holds an editable application icon set together with the preview bitmaps shown for it. Each
 * public mutator replaces AppIcons with a new set from ApplicationIconSet or
 * ApplicationIconResolver, then calls Refresh. Refresh disposes the previous bitmaps and rebuilds
 * the default preview and one row per supported size. The view model owns every bitmap it creates
 * and releases them in Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public sealed record ApplicationIconRepresentationViewModel(int Size, bool IsSupplied, Bitmap? Preview)
{
    public string Label => $"{Size} × {Size}";
    /// <summary>
    /// A size that was not supplied but still resolved to a decodable PNG reports Generated.
    /// </summary>
    public string Status => IsSupplied ? "Supplied" : (Preview is null ? "No icon" : "Generated");
    public int PreviewSize => Math.Min(Size, 128);
    public string ChooseDescription => $"Choose PNG for the {Size} pixel icon";
    public string RemoveDescription => $"Remove the supplied {Size} pixel icon";
}

public partial class ApplicationIconEditorViewModel : ObservableObject, IDisposable
{
    public ApplicationIconSet AppIcons { get; private set; }

    public ObservableCollection<ApplicationIconRepresentationViewModel> Representations { get; } = [];

    [ObservableProperty] private Bitmap? _defaultPreview;
    [ObservableProperty] private bool _hasDefault;
    [ObservableProperty] private string _error = "";

    public ApplicationIconEditorViewModel(ApplicationIconSet icons)
    {
        AppIcons = icons;
        Refresh();
    }

    public void SetDefault(byte[]? png)
    {
        // Only a non-null default is validated; null is passed straight to WithDefault.
        if (png is not null)
        {
            ApplicationIconResolver.ValidatePng(png);
        }

        AppIcons = AppIcons.WithDefault(png);
        Refresh();
    }

    public void SetRepresentation(int size, byte[] png)
    {
        AppIcons = AppIcons.WithRepresentation(size, png);
        Refresh();
    }

    public void Import(byte[] ico, bool replaceExisting)
    {
        AppIcons = ApplicationIconResolver.ImportIco(ico, AppIcons, replaceExisting);
        Refresh();
    }

    public void Clear()
    {
        AppIcons = ApplicationIconSet.Empty;
        Refresh();
    }

    private void Refresh()
    {
        Error = "";
        // Old rows leave the collection before their bitmaps are disposed, and the new default
        // preview is assigned before the old one is disposed, so bound views stop referencing a
        // bitmap before it is released.
        var old = Representations.ToArray();
        Representations.Clear();
        foreach (var representation in old)
        {
            representation.Preview?.Dispose();
        }

        var defaultPng = AppIcons.DefaultPng;
        var oldDefault = DefaultPreview;
        DefaultPreview = CreatePreview(defaultPng);
        oldDefault?.Dispose();
        HasDefault = defaultPng is not null && defaultPng.Length > 0;

        // Rows are added in the reverse of SupportedSizes order. A size whose PNG fails with
        // InvalidDataException still gets a row with no preview, and Error keeps the message of
        // the last such size. Other exceptions propagate out of Refresh and the calling mutator
        // after AppIcons has already changed.
        foreach (var size in Enumerable.Reverse(ApplicationIconSet.SupportedSizes))
        {
            byte[]? resolved = null;
            try
            {
                resolved = ApplicationIconResolver.ResolvePng(AppIcons, size);
            }
            catch (System.IO.InvalidDataException ex)
            {
                Error = ex.Message;
            }

            Representations.Add(new ApplicationIconRepresentationViewModel(
                size,
                AppIcons.HasRepresentation(size),
                CreatePreview(resolved)));
        }
    }

    /// <summary>
    /// Returns null for empty input or a PNG that Bitmap cannot decode, so a bad image shows as no
    /// preview rather than throwing.
    /// </summary>
    private static Bitmap? CreatePreview(byte[]? png)
    {
        if (png is null || png.Length <= 0)
        {
            return null;
        }

        try
        {
            using var stream = new System.IO.MemoryStream(png);
            return new Bitmap(stream);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.IO.IOException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        DefaultPreview?.Dispose();
        foreach (var representation in Representations)
        {
            representation.Preview?.Dispose();
        }
    }
}
