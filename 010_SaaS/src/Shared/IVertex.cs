/*
 * A graph node that holds settable Index and LowLink numbers and the collection of vertices it
 * depends on.
 */
using System.Collections.Generic;

namespace SaaS.Shared
{
    public interface IVertex
    {
        int Index { get; set; }

        int LowLink { get; set; }

        ICollection<IVertex> Dependencies { get; }
    }
}
