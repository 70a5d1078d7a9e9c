/*
 * Immutable record holding a Rate together with its LessDays and UpToDays day counts.
 */
namespace BrineZo.Data;

public record KatmaCondition(int LessDays, int UpToDays, decimal Rate);
