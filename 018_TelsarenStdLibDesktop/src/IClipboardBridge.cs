using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Describes the provider used to access the platform's clipboards.
/// </summary>
internal interface IClipboardBridge
{
  /// <summary>
  ///   Attempts to retrieve text from the clipboard.
  /// </summary>
  /// <returns>The retrieved clipboard text, or an empty string.</returns>
  string TryGetText();

  /// <summary>
  ///   Overwrites the existing contents on the clipboard with the given text.
  /// </summary>
  /// <param name="text">The text to set on the clipboard.</param>
  void SetText(string text);

  /// <summary>
  ///   Attempts to retrieve a picture from the clipboard.
  /// </summary>
  /// <returns>The retrieved clipboard picture, or null.</returns>
  PictureState TryGetPicture();

  /// <summary>
  ///   Overwrites the contents of the clipboard with the given picture.
  /// </summary>
  /// <param name="picture">The picture to set on the clipboard.</param>
  void SetPicture(PictureState picture);

  /// <summary>
  ///   Clears all contents stored on the clipboard.
  /// </summary>
  void Clear();
}
