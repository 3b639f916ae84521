/*
 * Declares the contract for merging several PDF files into one destination file.
 */
namespace LormeVel.Core;

public interface IPdfMergeService
{
    MergeResult Merge(IReadOnlyList<string> sources, string destination,
        IProgress<MergeProgress>? progress = null, CancellationToken cancellationToken = default);
}
