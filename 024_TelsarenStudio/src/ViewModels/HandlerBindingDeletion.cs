/*
 * Pairs a binding source file with its old and new layout strings, compared by value.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

internal sealed record HandlerBindingDeletion(
  SourceFile BindingSource,
  string OldLayout,
  string NewLayout);
