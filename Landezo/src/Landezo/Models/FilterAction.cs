/*
 * Chooses between the two filtered logger operations: retrieving entries or deleting them.
 */
using Landezo.Models;

namespace Landezo.Models
{
    public enum FilterAction
    {
        FilteredRetrieve,
        FilteredDelete,
    }
}
