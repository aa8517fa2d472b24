/*
 * Declares a value filter with an emptiness flag and a per-value test.
 */
using System.Diagnostics.CodeAnalysis;

namespace DentalShareDownload
{
    public interface IValueFilter
    {
        bool IsEmpty { get; }
        bool Check(object v);
    }
}
