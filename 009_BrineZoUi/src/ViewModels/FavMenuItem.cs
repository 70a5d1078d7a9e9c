/*
 * Pairs a favourite item with its display name and shortcut text.
 */
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.ViewModels;

public record FavMenuItem(FavItem Item, string Name, string Shortcut);
