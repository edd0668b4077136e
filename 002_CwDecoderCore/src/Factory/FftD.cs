/*
 * Computes complex discrete Fourier transforms of any length on interleaved re/im double arrays,
 * and adds real-input helpers built on them. For(n) hands out a plan: sizes up to 2^17 are kept in
 * a shared concurrent dictionary, and larger ones in a four-slot per-thread most-recently-used
 * list. The constructor factors n into radices and builds a twiddle table. When a factor above 61
 * appears, it instead precomputes a chirp and its padded transform for Bluestein's method, which
 * runs its convolutions through a power-of-two plan. Forward recurses through Work, which splits
 * the input by stride down the factor list and combines the pieces with radix 2, 3, 4, 5 or
 * generic butterflies. Inverse and the real-signal routines are layered on Forward.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace CwDecoder.Core.Factory;

/// <summary>
/// FFT zespolony 1-D dowolnej długości — adaptacja kissfft
/// do power-of-2, power-of-2×3 (192k) i power-of-2 z radix-4/5.
///
/// Layout: interleaved double (re[0], im[0], re[1], ...). Forward bez skalowania,
/// Inverse znormalizowane (1/N), ale kissfft bez /N więc mnożymy.
///
/// 'dst' nie może być 'src'.
/// </summary>
public sealed class FftD
{
    /// <summary>
    /// Thread-safe rejestr planów.
    /// </summary>
    private static readonly ConcurrentDictionary<int, FftD> Plans = new();

    /// <summary>
    /// Maksymalny rozmiar planu cache'owany na stałe. Wszystko co większe idzie przez
    /// thread-local LRU (4 sloty) żeby przeplatające się duże rozmiary
    /// nie rzucały się nawzajem z cache'a.
    /// Próg = 2^17 = 131072.
    /// </summary>
    private const int SmallMax = 1 << 17;

    /// <summary>
    /// Per-thread slots, so a large plan built on one thread is never seen by another thread, and
    /// the list needs no locking.
    /// </summary>
    [ThreadStatic]
    private static FftD[]? _recent;

    /// <summary>
    /// Returns the plan for length n. ConcurrentDictionary.GetOrAdd may run the factory more than
    /// once under contention, but all callers get the single stored instance. For n above SmallMax
    /// the plan comes from the calling thread's slot list, and a miss builds a fresh plan.
    /// </summary>
    public static FftD For(int n)
    {
        // Stały cache dla małych / popularnych rozmiarów.
        if (n <= SmallMax)
            return Plans.GetOrAdd(n, static k => new FftD(k));

        // Duże plany rzadko odwiedzane; LRU thread-local wystarcza żeby STFT forward/inverse
        // (zwykle ten sam rozmiar w obie strony) reuse'ował plan bez Plans.Add.
        var slots = _recent ??= new FftD[4];
        // Slot 0 holds the most recently used plan. A hit at index i shifts slots 0..i-1 down by
        // one and puts the hit at the front.
        for (int i = 0; i < slots.Length; i++)
        {
            // Matches on N alone, because a plan is fully determined by its length.
            if (slots[i] is { } p && p.N == n)
            {
                for (int j = i; j > 0; j--) slots[j] = slots[j - 1];
                return slots[0] = p;
            }
        }
        // Miss: shifts every slot down one place, which drops whatever was in the last slot, then
        // stores the new plan at the front.
        for (int i = slots.Length - 1; i > 0; i--) slots[i] = slots[i - 1];
        return slots[0] = new FftD(n);
    }

    /// <summary>
    /// Transform length in complex points. Forward and Inverse read and write 2·N doubles.
    /// </summary>
    public int N { get; }

    // faktoryzacja: [radix, mOut] pary (w kissfft jest tablica [2*nfft])
    private readonly int[] _fac;
    // tablica twiddle exp(-2πi·k/N), k=0..N-1 (re,im interleaved).
    private readonly double[] _tw;

    // Bluestein (dla N z czynnikiem pierwszym > 61, gdzie generic butterfly jest wolny).
    private readonly int _blueM;                    // power-of-2 >= 2N-1
    /// <summary>
    /// Angles use k² reduced modulo 2N. This works because exp(-iπr/N) has period 2N in r, and it
    /// keeps the argument small for large k.
    /// </summary>
    private readonly double[]? _chirp;              // exp(-iπk²/N), k=0..N-1, re/im
    /// <summary>
    /// Length-M transform of the conjugated chirp, laid out symmetrically around index 0. Each
    /// Bluestein call then needs only one forward and one inverse size-M transform.
    /// </summary>
    private readonly double[]? _blueB;              // FFT(padded conj chirp), M

    /// <summary>
    /// Builds the plan eagerly. Bluestein plans also build or fetch the power-of-two plan of size M
    /// while constructing, so constructing one plan can create another.
    /// </summary>
    private FftD(int n)
    {
        if (n < 1) throw new ArgumentOutOfRangeException(nameof(n));
        N = n;

        // ---- faktoryzacja na 2/3/4/5, a reszta → radix-N ----
        // Mixed-radix Cooley-Tukey pozwala obsłużyć n = 2^a·3^b·5^c z dowolnymi permutacjami
        // wewnątrz podziałów (np. 192000 = 2^9·3·5^3), wszystko O(N log N).
        var facList = new List<int>();
        // Worked factoring of n = 48: 4 divides, so the pair (4,12) is added; 4 divides 12, so
        // (4,3); then p steps 4→2→3 and (3,1) is added. The result is _fac = [4,12,4,3,3,1], and
        // each pair is a radix and the length still left after it.
        int nn = n;
        int p = 4;
        // The trial limit comes from the original n, not from the shrinking remainder nn.
        double floor = Math.Floor(Math.Sqrt((double)n));
        while (nn > 1)
        {
            // Radix 4 is tried first and kept while it divides. After that, p moves to 2, then 3,
            // then odd numbers 5, 7, 9 and so on.
            while (nn % p != 0)
            {
                p = p == 4 ? 2 : (p == 2 ? 3 : p + 2);
                // Once trial division passes the limit, the whole remainder becomes one radix. For
                // n = 134 = 2·67 this gives _fac = [2,67,67,1].
                if (p > floor) p = nn;
            }
            nn /= p;
            facList.Add(p);
            facList.Add(nn);
        }
        // Only n = 1 reaches this, with an empty list. Forward copies that single point directly
        // and never uses the placeholder pair.
        if (facList.Count == 0) { facList.Add(1); facList.Add(1); }
        _fac = facList.ToArray();

        // The largest radix decides the method: up to 61, the mixed-radix path with a generic
        // butterfly for primes above 5 is kept; above 61, Bluestein is used.
        int maxRadix = 0;
        for (int i = 0; i < _fac.Length; i += 2) maxRadix = Math.Max(maxRadix, _fac[i]);
        // Radix powyżej 61 to generic butterfly O(radix²) per punkt.
        // Bluestein pretransformuje FFT(pad(conj chirp)) raz (_blueB) i liczy splot przez
        // 2×FFT rozmiaru M (power-of-2 ≥ 2·N-1) + mnożenia zespolone.
        if (maxRadix > 61)
        {
            // M is the smallest power of two not below 2N-1. For n = 134 that is 267 → 512, so the
            // size-M transforms always use radix 2 and 4 and never recurse back into Bluestein.
            int m = 1;
            while (m < 2 * n - 1) m <<= 1;
            _blueM = m;
            _chirp = new double[2 * n];
            for (long k = 0; k < n; k++)
            {
                long r = (k * k) % (2L * n);
                double a = -Math.PI * r / n;
                _chirp[2 * k] = Math.Cos(a);
                _chirp[2 * k + 1] = Math.Sin(a);
            }
            // buf[0] = conj(chirp[0]), buf[k] = buf[M-k] = conj(chirp[k]) k=1..N-1, reszta 0.
            var bpad = new double[2 * m];
            // Index 0 appears once. Indices k and M-k both get conj(chirp[k]), so a circular
            // convolution of length M covers negative lags j-k. The zeros in the middle keep
            // wrapped terms from overlapping the first N outputs.
            bpad[0] = _chirp[0];
            bpad[1] = -_chirp[1];
            for (int k = 1; k < n; k++)
            {
                bpad[2 * k] = _chirp[2 * k];
                bpad[2 * k + 1] = -_chirp[2 * k + 1];
                bpad[2 * (m - k)] = _chirp[2 * k];
                bpad[2 * (m - k) + 1] = -_chirp[2 * k + 1];
            }
            // Precomputed once per plan, so later Bluestein calls skip this transform.
            _blueB = new double[2 * m];
            For(m).Forward(bpad, _blueB);
            // The twiddle table stays empty here. Rot checks its length before borrowing it.
            _tw = Array.Empty<double>();
            return;
        }

        // ---- tablica twiddle (na bazę N) ----
        // Dokładnie (SinCos) liczymy 0..N/8 (albo N/4, N/2 gdy N nie dzieli się przez 8 / 4),
        // resztę z symetrii kwadrantów i tw[N - k] = conj(tw[k]).
        var tw = _tw = new double[2 * n];
        // Sets the last index computed directly with SinCos. For n = 16 that is 2: indices 0..2
        // are exact, 3..4 come from the octant mirror, 5..8 from the quadrant mirror, and 9..15
        // are conjugates of 7..1. For odd n = 15 it is 7, and only the conjugate step applies.
        int eightE = n % 8 == 0 ? (n / 8) : (n % 4 == 0 ? (n / 4) : (n / 2));
        for (int k = 0; k <= eightE; k++)
        {
            // Each entry stores (cos θ, -sin θ), so tw[k] = exp(-2πik/N).
            var (s, c) = Math.SinCos(2 * Math.PI * k / n);
            tw[2 * k] = c;
            tw[2 * k + 1] = -s;
        }
        // Oktant (n/8, n/4]: s(t)=c(n/4-t), c(t)=s(n/4-t)
        // bo cos(2π·t/N) = sin(π/2 - 2π·t/N).
        if (n % 8 == 0)
        {
            // For t in the second octant, r = n/4 - t lies in the first one. cos θt equals sin θr,
            // so the real part is minus the stored imaginary part of r, and the same swap gives
            // the imaginary part.
            for (int t = n / 8 + 1; t <= n / 4; t++)
            {
                int r = n / 4 - t;
                tw[2 * t] = -tw[2 * r + 1];
                tw[2 * t + 1] = -tw[2 * r];
            }
        }
        if (n % 4 == 0)
        {
            // Mirror across the quarter point: cos(π - x) = -cos x and sin(π - x) = sin x. Only
            // the real part changes sign.
            for (int t = n / 4 + 1; t <= n / 2; t++)
            {
                int r = n / 2 - t;
                tw[2 * t] = -tw[2 * r];
                tw[2 * t + 1] = tw[2 * r + 1];
            }
        }
        // Upper half by conjugate symmetry: tw[N-k] = conj(tw[k]).
        for (int k = n / 2 + 1; k < n; k++)
        {
            int o = n - k;
            tw[2 * k] = tw[2 * o];
            tw[2 * k + 1] = -tw[2 * o + 1];
        }
    }

    // ------------------------------------------------------------------ public API

    public void Forward(double[] src, double[] dst)
    {
        // The recursive Work writes outputs while still reading inputs by stride, so the two
        // arrays must be distinct. Bluestein likewise reads src after filling its own buffers.
        if (src == dst) throw new ArgumentException("src i dst muszą być różnymi tablicami");
        if (src.Length < 2 * N || dst.Length < 2 * N) throw new ArgumentException("za krótka tablica");
        // A one-point transform is the identity, and _fac holds only a placeholder for it.
        if (N == 1) { dst[0] = src[0]; dst[1] = src[1]; return; }
        if (_chirp != null) { Bluestein(src, dst); return; }
        // Starts at level 0 with input stride 1. Both refs point at element 0, and Work steps
        // through them with Unsafe.Add.
        Work(ref MemoryMarshal.GetArrayDataReference(dst), ref MemoryMarshal.GetArrayDataReference(src), 1, 0);
    }

    /// <summary>
    /// Bluestein's identity jk = (j² + k² - (k-j)²)/2 turns the DFT into a convolution. The input
    /// is premultiplied by the chirp, convolved with the conjugated chirp via FFT, and
    /// postmultiplied by the chirp. The two M-sized buffers are allocated on every call.
    /// </summary>
    private void Bluestein(double[] src, double[] dst)
    {
        // X[k] = chirp[k] · Σ_j (x[j]·chirp[j]) · conj(chirp[j-k])  — splot przez FFT z conj chirp.
        // M = 2^m ≥ 2N-1: power-of-2 padding nie psuje splotu, bo części cykliczne
        // wpadają w strefę zer.
        int n = N;
        int m = _blueM;
        var c = _chirp!;
        // a starts zeroed, so entries from N to M-1 are the required padding.
        var a = new double[2 * m]; // pad(x·chirp), 0 poza n
        var b = new double[2 * m]; // FFT(a)·_blueB, M  (w miejscu)
        for (int k = 0; k < n; k++)
        {
            double re = src[2 * k], im = src[2 * k + 1];
            double wr = c[2 * k], wi = c[2 * k + 1];
            a[2 * k] = re * wr - im * wi;
            a[2 * k + 1] = re * wi + im * wr;
        }
        var fm = For(m);
        fm.Forward(a, b);
        var bb = _blueB!;
        // Pointwise complex product with the precomputed transform of the conjugated chirp. This
        // is the convolution in the frequency domain.
        for (int k = 0; k < m; k++)
        {
            double re = b[2 * k], im = b[2 * k + 1];
            double wr = bb[2 * k], wi = bb[2 * k + 1];
            b[2 * k] = re * wr - im * wi;
            b[2 * k + 1] = re * wi + im * wr;
        }
        // Inverse includes the 1/M factor, so the convolution comes back correctly scaled. Only
        // the first N outputs are read.
        fm.Inverse(b, a);
        // Multiplies by chirp[k] again, which gives X[k] with no further scaling, the same
        // convention as the mixed-radix path.
        for (int k = 0; k < n; k++)
        {
            double re = a[2 * k], im = a[2 * k + 1];
            double wr = c[2 * k], wi = c[2 * k + 1];
            dst[2 * k] = re * wr - im * wi;
            dst[2 * k + 1] = re * wi + im * wr;
        }
    }

    /// <summary>
    /// Works by conjugating the input, running Forward, conjugating the result and dividing by N.
    /// The conjugation writes into src, so src holds negated imaginary parts once Inverse returns.
    /// Forward, Inverse then gives back the original values.
    /// </summary>
    public void Inverse(double[] src, double[] dst)
    {
        // inverse FFT = conj(forward(conj(x))) ; mamy znormalizowane wyjście (÷N)
        for (int i = 1; i < 2 * N; i += 2) src[i] = -src[i];
        Forward(src, dst);
        double scale = 1.0 / N;
        // One loop applies both the 1/N scale and the final conjugation, by multiplying imaginary
        // parts by -1/N.
        for (int i = 0; i < 2 * N; i += 2) { dst[i] *= scale; dst[i + 1] *= -scale; }
    }

    // ------------------------------------------------------------------ Unsafe Work()
    // Port kiss_fft_work: rekurencja po poziomach faktoryzacji, dostęp do danych
    // przez ref + Unsafe.Add zamiast indeksów tablic.

    private void Work(ref double o, ref double f, int fstride, int level)
    {
        // Each level reads its radix p and the length m of each sub-transform. At that level, N =
        // fstride·p·m.
        int p = _fac[2 * level];
        int m = _fac[2 * level + 1];

        // Leaf: copies p input points, taken fstride apart, into consecutive output slots.
        if (m == 1)
        {
            for (int i = 0; i < p; i++)
            {
                ref double fe = ref Unsafe.Add(ref f, 2 * i * fstride);
                Unsafe.Add(ref o, 2 * i) = fe;
                Unsafe.Add(ref o, 2 * i + 1) = Unsafe.Add(ref fe, 1);
            }
        }
        else
        {
            // Otherwise each of the p interleaved subsequences is transformed into its own block
            // of m outputs, with the stride multiplied by p. The butterfly below then merges the p
            // blocks in place.
            for (int i = 0; i < p; i++)
                Work(ref Unsafe.Add(ref o, 2 * i * m), ref Unsafe.Add(ref f, 2 * i * fstride), fstride * p, level + 1);
        }

        // All butterflies index the full-size table. A step of fstride there equals one step in a
        // table for length N/fstride.
        ref double tw = ref MemoryMarshal.GetArrayDataReference(_tw);
        switch (p)
        {
            case 2: Bfly2(ref o, ref tw, fstride, m); break;
            case 3: Bfly3(ref o, ref tw, fstride, m); break;
            case 4: Bfly4(ref o, ref tw, fstride, m); break;
            case 5: Bfly5(ref o, ref tw, fstride, m); break;
            default: BflyGeneric(ref o, ref tw, fstride, m, p); break;
        }
    }

    // ---------- AVX kernels (z fallbackiem skalarnym) ----------

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<double> Mul(Vector256<double> v, Vector256<double> w)
        => Avx.AddSubtract(Avx.Multiply(v, Avx.Permute(w, 0b0000)),
                           Avx.Multiply(Avx.Permute(v, 0b0101), Avx.Permute(w, 0b1111)));

    /// <summary>
    /// Loads two complex twiddles that are stride doubles apart into one vector. Mul then
    /// multiplies them lane-wise with two packed complex values: real parts are duplicated, the
    /// data is re/im swapped, and AddSubtract subtracts in even lanes and adds in odd ones.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<double> Tw2(ref double t, int stride)
        => Vector256.Create(Vector128.LoadUnsafe(in t), Vector128.LoadUnsafe(in Unsafe.Add(ref t, stride)));

    /// <summary>
    /// Radix-2 merge of the two halves a = o[0..m) and b = o[m..2m): b·w is subtracted from a to
    /// give the new b and added to a to give the new a. The twiddle index advances by fstride per
    /// point.
    /// </summary>
    private static void Bfly2(ref double o, ref double tw, int fstride, int m)
    {
        ref double a = ref o;
        ref double b = ref Unsafe.Add(ref o, 2 * m);
        ref double w = ref tw;
        int twStride = 2 * fstride;
        int i = 0;
        if (Avx.IsSupported)
        {
            // With AVX, two butterflies are done per iteration, and the scalar loop below finishes
            // an odd m.
            for (; i + 2 <= m; i += 2)
            {
                // Both inputs are read before either store, so the in-place update does not
                // overwrite values still needed.
                var v = Mul(Vector256.LoadUnsafe(in b), Tw2(ref w, twStride));
                var q = Vector256.LoadUnsafe(in a);
                Vector256.StoreUnsafe(Avx.Subtract(q, v), ref b);
                Vector256.StoreUnsafe(Avx.Add(q, v), ref a);
                a = ref Unsafe.Add(ref a, 4); b = ref Unsafe.Add(ref b, 4); w = ref Unsafe.Add(ref w, twStride * 2);
            }
        }
        for (; i < m; i++)
        {
            double wr = w, wi = Unsafe.Add(ref w, 1);
            double br = b, bi = Unsafe.Add(ref b, 1);
            double tr = br * wr - bi * wi, ti = bi * wr + br * wi;
            double ar = a, ai = Unsafe.Add(ref a, 1);
            b = ar - tr; Unsafe.Add(ref b, 1) = ai - ti;
            a = ar + tr; Unsafe.Add(ref a, 1) = ai + ti;
            a = ref Unsafe.Add(ref a, 2); b = ref Unsafe.Add(ref b, 2); w = ref Unsafe.Add(ref w, twStride);
        }
    }

    // kissfft radix-4: t_k = f_k·tw_k; y0/y2 = (f0+t2) ± (t1+t3), y1/y3 = (f0-t2) ∓ i·(t1-t3)
    private static void Bfly4(ref double o, ref double tw, int fstride, int m)
    {
        // Four quarters of the block, each m complex points apart. Twiddle pointers move by 1, 2
        // and 3 times fstride per point.
        ref double f0 = ref o;
        ref double f1 = ref Unsafe.Add(ref o, 2 * m);
        ref double f2 = ref Unsafe.Add(ref o, 4 * m);
        ref double f3 = ref Unsafe.Add(ref o, 6 * m);
        ref double w1 = ref tw;
        ref double w2 = ref tw;
        ref double w3 = ref tw;
        int s1Step = 2 * fstride;
        int s2Step = 4 * fstride;
        int s3Step = 6 * fstride;
        int i = 0;
        if (Avx.IsSupported)
        {
            // Swapping re and im and then flipping the sign of the odd lanes turns (re, im) into
            // (im, -re), which is -i times the value.
            var nsign = Vector256.Create(0.0, -0.0, 0.0, -0.0); // xor → [im, -re] = -i·v
            for (; i + 2 <= m; i += 2)
            {
                var m1 = Mul(Vector256.LoadUnsafe(in f1), Tw2(ref w1, s1Step));
                var m2 = Mul(Vector256.LoadUnsafe(in f2), Tw2(ref w2, s2Step));
                var m3 = Mul(Vector256.LoadUnsafe(in f3), Tw2(ref w3, s3Step));
                var a0 = Vector256.LoadUnsafe(in f0);
                var sub = Avx.Subtract(a0, m2);
                var add = Avx.Add(a0, m2);
                var ak = Avx.Add(m1, m3);            // f1*tw1 + f3*tw3
                var dM = Avx.Subtract(m1, m3);       // f1*tw1 - f3*tw3
                // This -i rotation is where the radix-4 outputs 1 and 3 get their sign difference,
                // and it matches dmi/-dmr in the scalar loop.
                var dD = Avx.Xor(Avx.Permute(dM, 0b0101), nsign); // -i*(f1*tw1 - f3*tw3)
                Vector256.StoreUnsafe(Avx.Subtract(add, ak), ref f2);
                Vector256.StoreUnsafe(Avx.Add(  add, ak),  ref f0);
                Vector256.StoreUnsafe(Avx.Add(  sub, dD),    ref f1);
                Vector256.StoreUnsafe(Avx.Subtract(sub, dD), ref f3);
                f0 = ref Unsafe.Add(ref f0, 4); f1 = ref Unsafe.Add(ref f1, 4); f2 = ref Unsafe.Add(ref f2, 4); f3 = ref Unsafe.Add(ref f3, 4);
                w1 = ref Unsafe.Add(ref w1, 2 * s1Step); w2 = ref Unsafe.Add(ref w2, 2 * s2Step); w3 = ref Unsafe.Add(ref w3, 2 * s3Step);
            }
        }
        // Scalar tail, and the whole loop when AVX is missing. For m = 3 with AVX, one vector
        // iteration handles points 0 and 1 and this loop handles point 2.
        for (; i < m; i++)
        {
            double a = f1, b = Unsafe.Add(ref f1, 1), c = f2, d = Unsafe.Add(ref f2, 1), e = f3, g = Unsafe.Add(ref f3, 1);
            double wr1 = w1, wi1 = Unsafe.Add(ref w1, 1), wr2 = w2, wi2 = Unsafe.Add(ref w2, 1), wr3 = w3, wi3 = Unsafe.Add(ref w3, 1);
            double re1 = a * wr1 - b * wi1, im1 = a * wi1 + b * wr1;
            double re2 = c * wr2 - d * wi2, im2 = c * wi2 + d * wr2;
            double re3 = e * wr3 - g * wi3, im3 = e * wi3 + g * wr3;
            double akr = re1 + re3, aki = im1 + im3, dmr = re1 - re3, dmi = im1 - im3;
            double sfr = Unsafe.Add(ref f0, 0), sfi = Unsafe.Add(ref f0, 1);
            double dr = sfr - re2, di = sfi - im2;
            double ar = sfr + re2, ai = sfi + im2;
            f2 = ar - akr; Unsafe.Add(ref f2, 1) = ai - aki;
            f0 = ar + akr; Unsafe.Add(ref f0, 1) = ai + aki;
            f1 = dr + dmi; Unsafe.Add(ref f1, 1) = di - dmr;
            f3 = dr - dmi; Unsafe.Add(ref f3, 1) = di + dmr;
            f0 = ref Unsafe.Add(ref f0, 2); f1 = ref Unsafe.Add(ref f1, 2); f2 = ref Unsafe.Add(ref f2, 2); f3 = ref Unsafe.Add(ref f3, 2);
            w1 = ref Unsafe.Add(ref w1, s1Step); w2 = ref Unsafe.Add(ref w2, s2Step); w3 = ref Unsafe.Add(ref w3, s3Step);
        }
    }

    // kissfft radix-3: epi = Im(exp(-2πi/3)) = -sin(2π/3); pętla skalarna.
    private static void Bfly3(ref double o, ref double tw, int fstride, int m)
    {
        // At this level fstride·m = N/3, so table entry fstride·m is exp(-2πi/3) and epi is its
        // imaginary part.
        double epi = Unsafe.Add(ref tw, 2 * fstride * m + 1);
        ref double f0 = ref o;
        ref double f1 = ref Unsafe.Add(ref o, 2 * m);
        ref double f2 = ref Unsafe.Add(ref o, 4 * m);
        ref double w1 = ref tw;
        ref double w2 = ref tw;
        int s1 = 2 * fstride, s2 = 4 * fstride;
        for (int i = 0; i < m; i++)
        {
            double a = f1, b = Unsafe.Add(ref f1, 1), c = f2, d = Unsafe.Add(ref f2, 1);
            double twr = w1, twi = Unsafe.Add(ref w1, 1), tw2r = w2, tw2i = Unsafe.Add(ref w2, 1);
            double tr = a * twr - b * twi, ti = a * twi + b * twr;
            double sr = c * tw2r - d * tw2i, si = c * tw2i + d * tw2r;
            double dr = tr + sr, di = ti + si;
            double dsr = (tr - sr) * epi, dsi = (ti - si) * epi;
            double rr = f0, ri = Unsafe.Add(ref f0, 1);
            // The two non-DC outputs share f0 - (t+s)/2 and differ by ±epi·(t - s) rotated by i.
            double half = rr - 0.5 * dr, half2 = ri - 0.5 * di; // f0 - 0.5dr  ; f0 - 0.5di
            f0 = rr + dr; Unsafe.Add(ref f0, 1) = ri + di;
            f2 = half + dsi; Unsafe.Add(ref f2, 1) = half2 - dsr;
            f1 = half - dsi; Unsafe.Add(ref f1, 1) = half2 + dsr;
            f0 = ref Unsafe.Add(ref f0, 2); f1 = ref Unsafe.Add(ref f1, 2); f2 = ref Unsafe.Add(ref f2, 2);
            w1 = ref Unsafe.Add(ref w1, s1); w2 = ref Unsafe.Add(ref w2, s2);
        }
    }

    // kissfft radix-5: ya = exp(-2πi/5), yb = exp(-4πi/5) brane z tablicy twiddle
    private static void Bfly5(ref double o, ref double tw, int fstride, int m)
    {
        // fstride·m = N/5 and 2·fstride·m = 2N/5 here, so these are the fifth roots of unity
        // exp(-2πi/5) and exp(-4πi/5). The second uses an offset of 4·fstride·m doubles.
        double ya1 = Unsafe.Add(ref tw, 2 * fstride * m);
        double ya1i = Unsafe.Add(ref tw, 2 * fstride * m + 1);
        double yb2 = Unsafe.Add(ref tw, 4 * fstride * m);
        double yb2i = Unsafe.Add(ref tw, 4 * fstride * m + 1);
        ref double f0 = ref o;
        ref double f1 = ref Unsafe.Add(ref o, 2 * m);
        ref double f2 = ref Unsafe.Add(ref o, 4 * m);
        ref double f3 = ref Unsafe.Add(ref o, 6 * m);
        ref double f4 = ref Unsafe.Add(ref o, 8 * m);
        int s = 2 * fstride;
        for (int u = 0; u < m; u++)
        {
            // Offsets in doubles: s = 2·fstride, so twiddle j for point u is complex index
            // j·u·fstride.
            int k2 = 2 * u * s, k3 = 3 * u * s, k4 = 4 * u * s, k1 = u * s;
            ref double tw1 = ref Unsafe.Add(ref tw, k1);
            ref double tw2 = ref Unsafe.Add(ref tw, k2);
            ref double tw3 = ref Unsafe.Add(ref tw, k3);
            ref double tw4 = ref Unsafe.Add(ref tw, k4);
            double sf0r = f0, sf0i = Unsafe.Add(ref f0, 1);
            double a = f1, b = Unsafe.Add(ref f1, 1);
            double c = f2, d = Unsafe.Add(ref f2, 1);
            double e = f3, g = Unsafe.Add(ref f3, 1);
            double hh = f4, jj = Unsafe.Add(ref f4, 1);
            // Each of the four non-DC inputs is rotated by its own twiddle before the sums and
            // differences.
            double re1 = a * tw1 - b * Unsafe.Add(ref tw1, 1), im1 = a * Unsafe.Add(ref tw1, 1) + b * tw1;
            double re2 = c * tw2 - d * Unsafe.Add(ref tw2, 1), im2 = c * Unsafe.Add(ref tw2, 1) + d * tw2;
            double re3 = e * tw3 - g * Unsafe.Add(ref tw3, 1), im3 = e * Unsafe.Add(ref tw3, 1) + g * tw3;
            double re4 = hh * tw4 - jj * Unsafe.Add(ref tw4, 1), im4 = hh * Unsafe.Add(ref tw4, 1) + jj * tw4;
            // sumy i różnice par (1,4) i (2,3)
            double ar1 = re1 + re4, ai1 = im1 + im4, ar2 = re1 - re4, ai2 = im1 - im4;
            double ar3 = re2 + re3, ai3 = im2 + im3, ar4 = re2 - re3, ai4 = im2 - im3;
            // y0 = f0 + suma wszystkich
            f0 = sf0r + ar1 + ar3; Unsafe.Add(ref f0, 1) = sf0i + ai1 + ai3;
            // Outputs 1 and 4 share the cosine-weighted real part and differ only in the sign of
            // t5. Outputs 2 and 3 do the same with t6 and the roots swapped.
            double atr = sf0r + ar1 * ya1 + ar3 * yb2, ati = sf0i + ai1 * ya1 + ai3 * yb2;
            // t5 = (ai2*ya1i + ai4*yb2i, -ar2*ya1i - ar4*yb2i)
            double t5r = ai2 * ya1i + ai4 * yb2i, t5i = -ar2 * ya1i - ar4 * yb2i;
            f1 = atr - t5r; Unsafe.Add(ref f1, 1) = ati - t5i;
            f4 = atr + t5r; Unsafe.Add(ref f4, 1) = ati + t5i;
            double txr = sf0r + ar1 * yb2 + ar3 * ya1, txi = sf0i + ai1 * yb2 + ai3 * ya1;
            // t6 = (-ai2*yb2i + ai4*ya1i, ar2*yb2i - ar4*ya1i)
            double t6r = -ai2 * yb2i + ai4 * ya1i, t6i = ar2 * yb2i - ar4 * ya1i;
            f2 = txr + t6r; Unsafe.Add(ref f2, 1) = txi + t6i;
            f3 = txr - t6r; Unsafe.Add(ref f3, 1) = txi - t6i;
            f0 = ref Unsafe.Add(ref f0, 2); f1 = ref Unsafe.Add(ref f1, 2); f2 = ref Unsafe.Add(ref f2, 2);
            f3 = ref Unsafe.Add(ref f3, 2); f4 = ref Unsafe.Add(ref f4, 2);
        }
    }

    // Fallback O(p²·m) dla większych pierwszych (p=7, 11, ...). Dla p > 61 konstruktor
    // przechodzi na Bluesteina.
    private void BflyGeneric(ref double o, ref double tw, int fstride, int m, int p)
    {
        // The stack buffers stay small because p is at most 61 on this path. Values are copied out
        // first because the outputs overwrite the same slots.
        Span<double> scratchRe = stackalloc double[p];
        Span<double> scratchIm = stackalloc double[p];
        for (int u = 0; u < m; u++)
        {
            // Gathers the p values for sub-index u, which sit m points apart.
            int idxScratch = u;
            for (int q = 0; q < p; q++)
            {
                scratchRe[q] = Unsafe.Add(ref o, 2 * idxScratch);
                scratchIm[q] = Unsafe.Add(ref o, 2 * idxScratch + 1);
                idxScratch += m;
            }
            idxScratch = u;
            for (int q = 0; q < p; q++)
            {
                // krok indeksu twiddle dla wyjścia idxScratch: fstride * idxScratch (mod N)
                long twStep = (long)fstride * idxScratch;
                // The twiddle index advances by fstride·(u + q·m) per term, reduced mod N, which
                // gives exponent q2·fstride·idx. The index 0 term is added as the starting sum.
                int kTw = 0;
                double rSum = scratchRe[0], iSum = scratchIm[0];
                for (int q2 = 1; q2 < p; q2++)
                {
                    // The sum is done in long before the modulo, which keeps it in range before it
                    // is cast back.
                    kTw = (int)((kTw + twStep) % N);
                    double wr = Unsafe.Add(ref tw, 2 * kTw);
                    double wi = Unsafe.Add(ref tw, 2 * kTw + 1);
                    double re = scratchRe[q2], im = scratchIm[q2];
                    rSum += re * wr - im * wi;
                    iSum += re * wi + im * wr;
                }
                Unsafe.Add(ref o, 2 * idxScratch) = rSum;
                Unsafe.Add(ref o, 2 * idxScratch + 1) = iSum;
                idxScratch += m;
            }
        }
    }

    // ------------------------------------------------------------------ FFT danych rzeczywistych

    /// <summary>
    /// Forward dla N rzeczywistych próbek przez zespolony FFT N/2 z przepakowaniem.
    /// Zwraca N/2+1 binów interleaved re/im, bez skalowania (wyniki bezpośrednio zgodne z DFT).
    /// z i w to bufory robocze interleaved.
    /// </summary>
    /// <remarks>
    /// Próbki parzyste/nieparzyste trafiają jako re/im do FFT N/2, potem każdy bin k
    /// rozdzielamy na składowe symetryczne (X[k], conj X[N/2-k]) i łączymy z twiddle exp(-2πik/N).
    /// </remarks>
    public static void RealForward(ReadOnlySpan<double> x, double[] spec, double[] z, double[] w)
    {
        // n real samples form h = n/2 complex points. z and w need at least n doubles each, and
        // spec needs 2·(h+1).
        int n = x.Length;
        int h = n / 2;
        if ((n & 1) != 0) throw new ArgumentException("długość musi być parzysta");

        // Copying the interleaved buffer makes even samples the real parts and odd samples the
        // imaginary parts of h complex points.
        x.CopyTo(z); // N doubli = N/2 liczb zespolonych.
        For(h).Forward(z, w);
        var rot = new Rot(n);
        // Produces h+1 bins, from DC through Nyquist. Bins above h follow from Hermitian symmetry
        // and are not written.
        for (int k = 0; k <= h; k++)
        {
            // Z is periodic with period h, so bin h reuses Z[0]. For n = 8: k = 4 reads Z[0]
            // twice, and k = 1 pairs Z[1] with Z[3].
            int kr = k == h ? 0 : k;      // 0 == N/2
            int kn = k == 0 || k == h ? 0 : h - k;
            double ar = w[2 * kr], ai = w[2 * kr + 1];
            double br = w[2 * kn], bi = -w[2 * kn + 1];
            // E = (Z[k] + conj Z[h-k])/2 is the transform of the even samples.
            double ax = 0.5 * (ar + br), ay = 0.5 * (ai + bi);
            // O = (Z[k] - conj Z[h-k])/(2i) is the transform of the odd samples. Dividing by 2i
            // swaps the parts and negates the new imaginary part.
            double bx = 0.5 * (ai - bi), by = -0.5 * (ar - br);
            // X[k] = E + exp(-2πik/n)·O. Rot yields the twiddles in order k = 0..h, and this loop
            // calls Next exactly once per bin.
            var (c, s) = rot.Next(); // exp(-i 2π k/N).
            spec[2 * k] = ax + bx * c - by * s;
            spec[2 * k + 1] = ay + bx * s + by * c;
        }
    }

    /// <summary>
    /// Odwrócone RealForward: N/2+1 komponentów widmowych (symetria hermitowska)
    /// → N próbek w time domain. Wynik znormalizowany (odwrotność RealForward).
    /// </summary>
    public static void RealInverse(double[] spec, Span<double> x, double[] z, double[] w)
    {
        // The length of x sets n. spec must hold h+1 bins, because bin h is read when k = 0.
        int n = x.Length;
        int h = n / 2;
        if ((n & 1) != 0) throw new ArgumentException("długość musi być parzysta");

        var rot = new Rot(n);
        // Only h points are rebuilt, Z[k] for k = 0..h-1. Bin h takes part only as the partner of
        // k = 0.
        for (int k = 0; k < h; k++)
        {
            double akr = spec[2 * k], aki = spec[2 * k + 1];
            // Uses the mirrored bin conj X[h-k], as RealForward did, to split X into its even and
            // odd parts.
            double bkr = spec[2 * (h - k)], bki = -spec[2 * (h - k) + 1];
            double sr = 0.5 * (akr + bkr), si = 0.5 * (aki + bki);
            double dx = 0.5 * (akr - bkr), dy = 0.5 * (aki - bki);
            var (c, s) = rot.Next();
            // Negating the sine turns Rot's exp(-2πik/n) into exp(+2πik/n), which removes the
            // twiddle applied in RealForward.
            double sgn = -s;
            double ec = dx * c - dy * sgn, es = dx * sgn + dy * c; // część nieparzysta · exp(+i 2π k/N)
            // Z = E + i·O with O = (es, ec) rotated back. Multiplying by i gives real part -es and
            // imaginary part ec.
            z[2 * k] = sr - es; z[2 * k + 1] = si + ec;
        }
        // The size-h inverse carries 1/h, so RealForward followed by RealInverse returns the
        // original samples. It also negates z's imaginary parts in place.
        For(h).Inverse(z, w);
        // The complex result is interleaved, so even and odd samples fall back into place in
        // order.
        w.AsSpan(0, n).CopyTo(x); // N/2 liczb zespolonych = N próbek
    }

    /// <summary>
    /// Widmo mocy: acc[k] += scale · |FFT(x)[k]|² dla k = 0..N/2-1. Używane przez Welch
    /// i specgram (inny scale). Kwadrat modułu jak np.fft.rfft(x,n).real[k]^2 + .imag[k]^2.
    /// z i w to bufory robocze.
    /// </summary>
    public static void AddPower(ReadOnlySpan<double> x, double[] acc, double scale, double[] z, double[] w)
    {
        // Same split as RealForward, but only bins 0..h-1 are formed, so Nyquist is left out. Each
        // squared magnitude is added to acc instead of being stored.
        int n = x.Length;
        int h = n / 2;
        x.CopyTo(z);
        For(h).Forward(z, w);
        var rot = new Rot(n);
        for (int k = 0; k < h; k++)
        {
            // Bin 0 pairs with itself. Otherwise bin k pairs with h-k, as in RealForward.
            int kr = k == 0 ? 0 : h - k;
            double ar = w[2 * k], ai = w[2 * k + 1];
            double br = w[2 * kr], bi = -w[2 * kr + 1];
            double sx = 0.5 * (ar + br), sy = 0.5 * (ai + bi);
            double dx = 0.5 * (ai - bi), dy = -0.5 * (ar - br);
            var (c, s) = rot.Next();
            double re = sx + dx * c - dy * s;
            double im = sy + dx * s + dy * c;
            // Accumulates, so callers must clear acc before the first segment. scale lets one
            // routine serve several normalisations.
            acc[k] += scale * (re * re + im * im);
        }
    }

    /// <summary>
    /// Kolejne twiddle exp(-2πik/n), k = 0, 1, 2, ...
    /// Dla n ≤ SmallMax (i planu bez Bluesteina) czyta z tablicy _tw planu n bez re-alokacji.
    /// W przeciwnym razie obraca (c, s) rekurencyjnie, a co 16 kroków liczy kąt dokładnie SinCos.
    /// </summary>
    private struct Rot
    {
        /// <summary>
        /// Borrowed twiddle table of the size-n plan when one exists. Null sends Next to the
        /// rotation recurrence.
        /// </summary>
        private readonly double[]? _tab;
        private readonly double _step, _dc, _ds;
        private double _c, _s;
        private int _k;
        public Rot(int n)
        {
            // The plan's table is used only when it has all 2n entries, which excludes Bluestein
            // plans whose table is empty. Calling For(n) here builds or fetches a size-n plan even
            // though the transforms above use size n/2.
            _tab = n <= SmallMax && For(n)._tw.Length == 2 * n ? For(n)._tw : null;
            // The per-step angle is -2π/n, and its sine and cosine form the fixed rotation applied
            // in the recurrence.
            _step = -2 * Math.PI / n;
            (_ds, _dc) = Math.SinCos(_step);
            _c = 1; _s = 0; _k = 0;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public (double c, double s) Next()
        {
            // Each call returns angle index k and then advances, so callers get k = 0, 1, 2, … in
            // order.
            int k = _k++;
            // The table path is exact and performs no rotation. k may go up to n-1 without leaving
            // the table.
            if (_tab != null) return (_tab[2 * k], _tab[2 * k + 1]);
            // Every 16th index recomputes the angle exactly, which limits rounding drift from
            // repeated rotation to at most 15 steps.
            if ((k & 15) == 0) { var (s, c) = Math.SinCos(_step * k); _s = s; _c = c; }
            else
            {
                // Multiplies the current (c, s) by exp(i·step). The new cosine is held in a local
                // so the sine update still uses the old cosine.
                double c = _c * _dc - _s * _ds;
                _s = _c * _ds + _s * _dc;
                _c = c;
            }
            return (_c, _s);
        }
    }
}
