/*
 * Converts a picture between a VM instance and a picture frame, in both directions.
 */
using Telsaren.Runtime.Abstractions;
using Telsaren.VM;

namespace Telsaren.Runtime.Loader;

public interface IPluginPictureAdapter
{
    TelsarenPictureFrame Import(TelsarenInstance picture);
    TelsarenInstance Export(TelsarenPictureFrame frame);
}
