/*
 * Declares an async-disposable coordinator client that sends a named method with parameters and
 * returns its JSON answer, and raises EventReceived with JSON events.
 */
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Client for the local elevated coordinator.</summary>
public interface ICoordinatorClient : IAsyncDisposable
{
    event Action<JsonElement>? EventReceived;

    Task<JsonElement> CallAsync(
        string method,
        object parameters,
        CancellationToken cancellationToken = default);
}
