/*
 * Validates a set of space review items against the number of selected elements, keeps them as a
 * read-only list and formats them for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrariVia;

internal sealed class SpaceDeletionRequest
{
    private SpaceDeletionRequest(List<SpaceReviewItem> spaces) => Spaces = spaces.AsReadOnly();
    public IReadOnlyList<SpaceReviewItem> Spaces { get; }

    /// <summary>
    /// Each selected element must map to a space, so three selected elements with two spaces (for
    /// example, a tag also selected) gives false, and zero selected is rejected.
    /// </summary>
    public static bool CanDelete(int selectedElementCount, int spaceCount) => selectedElementCount > 0 && spaceCount == selectedElementCount;

    public static SpaceDeletionRequest Create(IEnumerable<SpaceReviewItem> spaces, int selectedElementCount)
    {
        // A null sequence is treated as empty, which then fails CanDelete.
        List<SpaceReviewItem> selected = (spaces ?? Enumerable.Empty<SpaceReviewItem>()).ToList();
        // Entries with a null item, a non-positive element id, a blank unique id, or a unique id
        // repeated under ordinal comparison all reject the whole request.
        if (!CanDelete(selectedElementCount, selected.Count)
            || selected.Any(item => item == null || item.SpaceElementId <= 0 || string.IsNullOrWhiteSpace(item.SpaceUniqueId))
            || selected.Select(item => item.SpaceUniqueId).Distinct(StringComparer.Ordinal).Count() != selected.Count)
        {
            throw new InvalidOperationException("Select only MEP Spaces in the active model. Space tags, architectural Rooms, and linked elements cannot be deleted with this command.");
        }

        return new SpaceDeletionRequest(selected);
    }

    /// <summary>
    /// The limit caps how many spaces are listed, and the area is printed in invariant culture with
    /// at most two decimals, so 123.456 becomes 123.46.
    /// </summary>
    public string DescribeSpaces(int limit = int.MaxValue)
        => string.Join("\n\n", Spaces.Take(limit).Select(item => string.Create(CultureInfo.InvariantCulture, $"Space {item.InternalNumber} — {item.CurrentSpaceName}\nAssociated room: {item.CurrentSpaceNumber}\n{item.LevelName} | {item.Area:0.##} ft² | Element ID: {item.SpaceElementId}")));
}
