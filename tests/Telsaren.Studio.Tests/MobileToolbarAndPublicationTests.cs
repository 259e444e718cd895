/*
 * Round-trips two pieces of Mobile state. The first is a page's toolbar placement, through the
 * designer, SolutionWriter and SolutionReader. The second is the publication store's receipts,
 * through leases and StopPending. Both work in a temporary folder that Dispose deletes; the first
 * runs as an Avalonia headless fact and the second as a plain fact.
 */
using Avalonia.Headless.XUnit;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

public sealed class MobileToolbarAndPublicationTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("telsaren-mobile-publication-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    // A Mobile page whose toolbar sits below the content is saved and opened again.
    [AvaloniaFact]
    public void APageWithItsToolbarBelowTheContentOpensAgain()
    {
        var solution = SolutionFactory.CreateNew("Mobile", ProjectType.Mobile);
        var tab = new ItemTabViewModel(solution.Projects[0].Sources.First(source => source.Kind == SourceKind.MobilePage), new UndoManager());
        tab.SetProject(solution.Projects[0]);
        // The designer's document is cloned and only the clone is edited. CommitDocument must
        // accept the clone before the solution is saved.
        var draft = tab.MobileDesigner!.Document!.DeepClone();
        draft.ToolbarPlacement = MobileToolbarPlacement.BelowContent;
        Assert.True(tab.MobileDesigner.CommitDocument(draft));
        var path = Path.Combine(_folder, "Mobile.telsaren");
        SolutionWriter.Save(solution, path);

        var page = SolutionReader.Load(path).Projects[0].Sources.First(source => source.Kind == SourceKind.MobilePage);
        // The reloaded page's Layout is deserialized directly, so the placement is checked as
        // stored rather than through a designer.
        Assert.Equal(MobileToolbarPlacement.BelowContent, MobileLayoutSerializer.Deserialize(page.Layout).ToolbarPlacement);
    }

    // Once its pending receipt is stopped, the app's next publication can start.
    [Fact]
    public void AStoppedPublicationLetsTheNextOneStart()
    {
        var connection = new MobilePublishingConnection(1, new(Guid.NewGuid(), Guid.NewGuid(), "com.example.app"),
            "issuer", "KEY", "TEAM", new("1", "App", "com.example.app"), "key");
        var store = new MobilePublicationStore(_folder);
        // Builds a receipt for the connection's scope in the Prepared phase. Receipts differ only
        // in their number and a new Guid.
        MobilePublicationOperation Receipt(int number) => new(1, Guid.NewGuid(), MobilePublishingSetupStore.Scope(connection), "1.0", number,
            new("group", "Testers", true, false), Path.Combine(_folder, "source"), new string('A', 64), MobilePublicationPhase.Prepared);
        var first = Receipt(1);
        // The using disposes the lease before StopPending runs, and before the next Acquire.
        using (var lease = store.Acquire(connection)) lease.Create(first);
        new MobilePublicationService(null!, null!, null!, new MobilePublishingConnectionStore(_folder), store, null!).StopPending(connection, first.Id);

        using (var lease = store.Acquire(connection)) lease.Create(Receipt(2));
        // The stopped receipt stays in the store, so two operations are listed after the second
        // Create.
        Assert.Equal(2, store.Operations(connection).Count);
    }
}
