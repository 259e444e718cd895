/*
 * Builds the publishing and review services for the app data directory, sharing two process-wide
 * HTTP clients across every call. `Create` wires the publisher setup service first and passes its
 * `CheckAsync` to the publication service. Setup is also given a callback that runs the view
 * model's export signing probe.
 */
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

internal static class MobilePublicationServices {
  /// <summary>
  /// Static clients are created once and reused by every service this class builds.
  /// </summary>
  private static readonly System.Net.Http.HttpClient
      ApiClient = MobileAppleApi.CreateClient();
  private static readonly System.Net.Http.HttpClient
      AssetClient = MobileAppleApi.CreateUploadClient();

  internal static MobilePublicationService Create(
      MainWindowViewModel vm) {
    var dataDirectory = StudioPaths.AppDataDirectory;
    var api = new MobileAppleApi(ApiClient);
    var secrets = new MobilePublishingKeychain(
        dataDirectory);
    var connections = new MobilePublishingConnectionStore(
        dataDirectory);
    // `api` fills two constructor slots. The last argument defers the export signing probe to the
    // view model's readiness service each time setup runs.
    var publisherSetup =
        new MobilePublishingSetupService(api, api,
            secrets, connections,
            new MobilePublishingSetupStore(dataDirectory),
            MobilePublishingProfileInstaller.Create(),
            ct => vm.MobileHostReadiness
                .ProbeExportSigningAsync(ct));
    return new MobilePublicationService(api, api, secrets,
        connections, new MobilePublicationStore(dataDirectory),
        publisherSetup.CheckAsync);
  }

  /// <summary>
  /// Unlike `Create`, the review service's API also gets the upload client for asset transfers.
  /// </summary>
  internal static MobileReviewService CreateReview() {
    var dataDirectory = StudioPaths.AppDataDirectory;
    var api = new MobileAppleApi(ApiClient, null, AssetClient);
    return new MobileReviewService(api,
        api,
        new MobilePublishingKeychain(dataDirectory),
        new MobilePublishingConnectionStore(dataDirectory),
        new MobileReviewStore(dataDirectory));
  }
}
