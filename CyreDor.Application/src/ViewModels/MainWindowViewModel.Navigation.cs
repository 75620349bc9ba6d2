/*
 * Holds one update release step as an immutable title, description and icon.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// Being a record, two steps with equal strings compare as equal.
/// </summary>
public sealed record UpdateReleaseStep(string Title, string Description, string Icon);
