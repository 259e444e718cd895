/*
 * Immutable record that keeps a deleted member together with its cached, getter and setter text
 * documents.
 */
using AvaloniaEdit.Document;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

internal sealed record DeletedMemberEntry(
  MemberInfo Member,
  TextDocument CachedDocument,
  TextDocument ComputedGetterDocument,
  TextDocument ComputedSetterDocument);
