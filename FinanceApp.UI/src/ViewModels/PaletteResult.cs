/*
 * Immutable record pairing display text and an icon with an Action delegate; equality compares all
 * five values, including that delegate.
 */
using System;

namespace FinanceApp.UI.ViewModels;

public record PaletteResult(string Kind, string Label, string Detail, string Icon, Action Execute);
