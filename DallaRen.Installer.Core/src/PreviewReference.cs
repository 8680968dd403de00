using System.Collections;
using System.Collections.Generic;

namespace DallaRen.Installer;

/// <summary>
/// One preview sample handed on where a run of samples is read, so a display can be seeded at
/// a single point of a replay without building a list for each point.
/// </summary>
public sealed class PreviewReference<T>(T reference) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator()
    {
        yield return reference;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
