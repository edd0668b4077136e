/*
 * Probes candidates in list order, one batch at a time, and returns working recorders paired with
 * their distance. Recorders in the returned list stay open and keep recording.
 */
namespace CwDecoder.Core.Kiwi;

/// <summary>
/// Łączenie z serwerami Kiwi w tle i odrzucanie tych, co akceptują połączenie, ale nie dają
/// próbek.
/// </summary>
public static class KiwiConnect
{
    /// <summary>Ile pozwolić Kiwi rozgrzać AGC (i sprawdzić, czy w ogóle leci dźwięk).</summary>
    public const double SettleS = 12;

    /// <summary>
    /// Łączy i sprawdza kolejne kandydatury aż do <paramref name="count"/> udanych połączeń,
    /// równolegle partiami po brakująca liczba + 2. Sukces = serwer wpuścił, nie zgłosił błędu
    /// i w ciągu <paramref name="settleS"/> s przysłał próbki. Nadmiarowe i nieudane są rozłączane,
    /// nieudane zgłaszane przez <paramref name="failed"/>. Po anulowaniu rozłącza wszystkie i rzuca wyjątek.
    /// </summary>
    public static async Task<List<(KiwiRecorder Rec, double Km)>> ConnectAsync(
        IReadOnlyList<(KiwiReceiver Site, double Km)> cands, double hz, int count,
        Action<string>? log, Action<KiwiReceiver, string>? failed, CancellationToken ct,
        double settleS = SettleS)
    {
        var ok = new List<(KiwiRecorder, double)>();
        int next = 0;
        while (ok.Count < count && next < cands.Count && !ct.IsCancellationRequested)
        {
            // Batch size is the number still missing plus two; e.g. count 3 with none yet opens 5
            // at once, and if 2 of those succeed, the next batch opens 3.
            var batch = cands.Skip(next).Take(count - ok.Count + 2).ToList();
            next += batch.Count;
            // Równolegle co najwyżej count+2.
            foreach (var (rec, cand, err) in await Task.WhenAll(batch.Select(async c =>
            {
                var rec = new KiwiRecorder(c.Site);
                try
                {
                    await rec.StartAsync(hz, ct);
                    var until = DateTime.UtcNow.AddSeconds(settleS);
                    while (DateTime.UtcNow < until && rec.Error == null) await Task.Delay(500, ct);
                    return (rec, c, err: rec.Error == null && rec.SampleCount > 0 ? null : rec.Error ?? $"brak dźwięku w {settleS:0} s");
                }
                catch (Exception ex) { return (rec, c, err: ct.IsCancellationRequested ? "przerwane" : ex is OperationCanceledException ? "nie odpowiada (10 s)" : ex.Message); }
            })))
            {
                // After cancellation, results are only disposed and never reported as failures.
                if (ct.IsCancellationRequested) { try { await rec.DisposeAsync(); } catch { } continue; }
                // Results come back in candidate order, so when more than enough succeed, the
                // earlier candidates in the batch are kept.
                if (err == null && ok.Count < count)
                {
                    ok.Add((rec, cand.Km));
                    log?.Invoke($"Kiwi {cand.Site.Name} ({cand.Km:0} km, SNR {cand.Site.Snr}): nagrywa (sprawdzone {settleS:0} s)");
                }
                else if (err == null)
                {
                    log?.Invoke($"Kiwi {cand.Site.Name} ({cand.Km:0} km): działa, ale już jest {count} — rozłączone");
                    try { await rec.DisposeAsync(); } catch { } // dopuszczony, ale już niepotrzebny
                }
                else
                {
                    log?.Invoke($"Kiwi {cand.Site.Name} ({cand.Km:0} km): {err} — następny");
                    failed?.Invoke(cand.Site, err);
                    try { await rec.DisposeAsync(); } catch { }
                }
            }
        }
        // Anulowano w trakcie łączenia: te, które doszły do skutku, są rozłączane.
        if (ct.IsCancellationRequested)
        {
            // Each recorder that was kept is stopped and disposed before the cancellation
            // exception is thrown, so the caller gets no open recorder.
            foreach (var (rec, _) in ok) { try { await rec.DisposeAsync(); } catch { } }
            ct.ThrowIfCancellationRequested();
        }

        return ok;
    }
}
