/*
 * File and directory names used when packaging a web application: the bytecode, deployment and
 * host configuration files, the client directory and the bundle host template.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.Deployment;

public static class WebApplicationPackagingPaths
{
    public const string Bytecode = "app.objoc";
    public const string Deployment = "deployment.json";
    public const string Configuration = "webhost.json";
    public const string ClientDirectory = "Client";
    public const string BundleHostTemplate = "Telsaren.Host.Web.bundlehost";
}
