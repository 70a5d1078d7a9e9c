/*
 * Pairs a type code with the label shown for it.
 */
using BrineZo.Domain;

namespace BrineZo.Ui.ViewModels;

public record TypeFilter(string Code, string Label);
