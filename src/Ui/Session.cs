/*
 * Holds the API client, cache, settings and signed-in staff that views share, plus a startup task
 * and a token that can cancel it.
 */
using System.Threading;
using System.Threading.Tasks;
using SupportConsole.Core;

namespace SupportConsole.Ui;

public class Session
{
    public ApiClient Api { get; set; } = null!;
    public Cache Cache { get; set; } = null!;
    public Settings Settings { get; set; } = null!;
    public Staff? Me { get; set; }
    public Task? 준비 { get; set; }

    public CancellationTokenSource 준비멈춤 { get; } = new CancellationTokenSource();
}
