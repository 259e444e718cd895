/*
 * On macOS, keeps registered controls from taking focus when they are pressed with the pointer.
 * Attach hooks tunnelling press and release handlers on a top level. On a press inside a marked
 * control, the nearest marked ancestor is made non-focusable and remembered. A release, or the
 * control losing pointer capture, posts a restore that makes remembered controls focusable again.
 * Each new press also restores first. All of this state lives in static fields that are used
 * without locking.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Telsaren.StdLib.Desktop;

internal static class DesktopPointerFocusPolicy
{
    /// <summary>
    /// Weak tables let top levels and marked controls be collected without ever being removed here;
    /// the stored value is only a marker.
    /// </summary>
    private static readonly ConditionalWeakTable< TopLevel, object > s_attachedTopLevels = new();
    private static readonly ConditionalWeakTable< InputElement, object > s_markedControls = new();
    private static readonly List< Control > s_suppressedFocusControls = new();
    private static readonly object s_marker = new();
    /// <summary>
    /// When set, its result replaces OperatingSystem.IsMacOS; setting it to null restores the real
    /// check.
    /// </summary>
    private static Func< bool > s_isMacOsPlatformOverride;

    private static bool IsMacOsPlatform => s_isMacOsPlatformOverride?.Invoke() ?? OperatingSystem.IsMacOS();

    internal static void SetMacOsPlatformOverride( Func< bool > isMacOsPlatform )
    {
        s_isMacOsPlatformOverride = isMacOsPlatform;
    }

    internal static void RegisterPointerFocusSuppression( InputElement control )
    {
        s_markedControls.AddOrUpdate( control, s_marker );
    }

    internal static void Attach( TopLevel topLevel )
    {
        // A repeated Attach on the same top level returns here, so its handlers are never added
        // twice.
        if ( s_attachedTopLevels.TryGetValue( topLevel, out _ ) )
        {
            return;
        }
        s_attachedTopLevels.Add( topLevel, s_marker );
        // Tunnel routing with handledEventsToo set sees the press before it reaches the control,
        // even if it was already handled.
        topLevel.AddHandler( InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, true );
        topLevel.AddHandler( InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, true );
    }

    private static void OnPointerPressed( object sender, PointerPressedEventArgs e )
    {
        // Restoring first clears any control left suppressed by an earlier press whose release or
        // capture loss never arrived.
        RestoreSuppressedFocus();
        // Only the nearest marked ancestor counts, and one that is already unfocusable is left
        // alone, so restore only re-enables controls that were focusable.
        if ( !IsMacOsPlatform || FindMarkedControl( e.Source ) is not { Focusable: true } control )
        {
            return;
        }
        control.Focusable = false;
        s_suppressedFocusControls.Add( control );
        control.AddHandler( InputElement.PointerCaptureLostEvent, OnSuppressedControlCaptureLost, RoutingStrategies.Direct | RoutingStrategies.Bubble, true );
    }

    private static void OnPointerReleased( object sender, PointerReleasedEventArgs e )
    {
        if ( s_suppressedFocusControls.Count == 0 )
        {
            return;
        }
        // Posted at Send priority so focusability returns after the current release has finished
        // routing, not during it.
        Dispatcher.UIThread.Post( RestoreSuppressedFocus, DispatcherPriority.Send );
    }

    private static void OnSuppressedControlCaptureLost( object sender, PointerCaptureLostEventArgs e )
    {
        Dispatcher.UIThread.Post( RestoreSuppressedFocus, DispatcherPriority.Send );
    }

    private static Control FindMarkedControl( object source )
    {
        // Walks up the visual tree from the event source; a source that is not a Visual finds
        // nothing.
        for ( var visual = source as Visual; visual is not null; visual = visual.GetVisualParent() )
        {
            if ( visual is InputElement element && s_markedControls.TryGetValue( element, out _ ) )
            {
                // A marked InputElement that is not a Control yields null and ends the search.
                return visual as Control;
            }
        }
        return null;
    }

    private static void RestoreSuppressedFocus()
    {
        foreach ( var control in s_suppressedFocusControls )
        {
            control.Focusable = true;
            control.RemoveHandler( InputElement.PointerCaptureLostEvent, OnSuppressedControlCaptureLost );
        }
        s_suppressedFocusControls.Clear();
    }
}
