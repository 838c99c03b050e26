using System.Collections;

namespace App.Services;

/// <summary>
/// One observed property of type <typeparamref name="T"/>, registered with
/// <see cref="AutoSaveCoordinator.Track"/> as the property name set of a surface.
/// </summary>
public sealed class ObservedProperty<T>(string name) : IReadOnlyCollection<string>
{
    public string Name { get; } = name;

    public int Count => 1;

    public IEnumerator<string> GetEnumerator()
    {
        yield return Name;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
