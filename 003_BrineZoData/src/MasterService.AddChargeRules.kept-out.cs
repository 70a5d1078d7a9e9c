// Kept out of the build (see README "kept out"): a second MergePlan record from MasterService.AddChargeRules.cs.
// MergeService.cs defines the MergePlan that MergeService returns and the Ui reads; this repeat stays out.
namespace BrineZo.Data;

public record MergePlan(int Entries, int Documents, string Summary);
