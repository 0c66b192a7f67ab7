/*
 * Repairs a Reed–Solomon block over GF(256) in place. The static constructor fills exponent and
 * logarithm tables, which Mul, Div and Pow then read. Correct computes syndromes and runs
 * Berlekamp–Massey to build the error locator. It then finds the locator's roots among the block
 * positions, applies Forney's formula at each root, and recomputes the syndromes to confirm the
 * result.
 */
using System.Collections.Generic;

namespace EvriFen.Qr;

internal static class ReedSolomon
{
    /// <summary>
    /// Twice the 255 nonzero powers long, so a sum of two logarithms (at most 254 + 254) indexes it
    /// without a modulo.
    /// </summary>
    private static readonly byte[] Exp = new byte[512];
    private static readonly byte[] Log = new byte[256];

    static ReedSolomon()
    {
        int x = 1;

        for (int i = 0; i < 255; i++)
        {
            Exp[i] = (byte)x;
            Log[x] = (byte)i;
            x <<= 1;
            // Doubling past a byte is reduced by the field polynomial 285, which keeps x within
            // 1..255.
            if (x >= 256) x ^= 285;
        }

        for (int i = 255; i < 512; i++) Exp[i] = Exp[i - 255];
    }

    private static byte Mul(byte a, byte b)
    {
        return a == 0 || b == 0 ? (byte)0 : Exp[Log[a] + Log[b]];
    }

    private static byte Div(byte a, byte b)
    {
        // Adding 255 keeps the index non-negative: Log[a] = 3 and Log[b] = 10 read Exp[248].
        return a == 0 ? (byte)0 : Exp[Log[a] + 255 - Log[b]];
    }

    private static byte Pow(int power)
    {
        // Wraps negative powers, so Pow(-3) reads Exp[252].
        return Exp[((power % 255) + 255) % 255];
    }

    /// <summary>Corrects the block in place. Returns false when it is beyond repair.</summary>
    public static bool Correct(byte[] block, int ecCount)
    {
        int n = block.Length;

        byte[] syndromes = new byte[ecCount];
        bool clean = true;

        for (int i = 0; i < ecCount; i++)
        {
            byte eval = 0;
            byte x = Pow(i);
            // Horner evaluation treats the first byte as the highest-degree coefficient, which is
            // why error position i later maps to block[n - 1 - i].
            foreach (byte b in block) eval = (byte)(Mul(eval, x) ^ b);
            syndromes[i] = eval;
            if (eval != 0) clean = false;
        }

        if (clean) return true;

        byte[] sigma = new byte[ecCount + 1];
        sigma[0] = 1;
        byte[] sigmaOld = new byte[ecCount + 1];
        sigmaOld[0] = 1;

        int errors = 0;
        int shift = 1;
        byte delta = 1;

        // Berlekamp–Massey: sigma is the current locator, sigmaOld the locator before the last
        // length change, delta that change's discrepancy, and shift how far sigmaOld is moved up
        // when it is applied.
        for (int step = 0; step < ecCount; step++)
        {
            byte discrepancy = syndromes[step];
            for (int i = 1; i <= errors; i++) discrepancy ^= Mul(sigma[i], syndromes[step - i]);

            if (discrepancy == 0)
            {
                shift++;
                continue;
            }

            var previous = (byte[])sigma.Clone();
            byte scale = Div(discrepancy, delta);
            for (int i = 0; i + shift <= ecCount; i++) sigma[i + shift] ^= Mul(scale, sigmaOld[i]);

            // The locator length grows only when twice the current length is at most the step;
            // otherwise only the shift advances.
            if (2 * errors <= step)
            {
                errors = step + 1 - errors;
                sigmaOld = previous;
                delta = discrepancy;
                shift = 1;
            }
            else
            {
                shift++;
            }
        }

        // More than ecCount / 2 errors cannot be corrected, and a zero-length locator with nonzero
        // syndromes places nothing.
        if (errors == 0 || 2 * errors > ecCount) return false;

        var positions = new List<int>();
        // Position i is an error when the locator vanishes at the inverse of its power.
        for (int i = 0; i < n; i++)
        {
            byte locatorValue = 0;
            byte x = Pow(-i);
            byte step = 1;
            for (int j = 0; j <= errors; j++)
            {
                locatorValue ^= Mul(sigma[j], step);
                step = Mul(step, x);
            }

            if (locatorValue == 0) positions.Add(i);
        }

        // A locator with fewer roots inside the block than its degree cannot place the errors.
        if (positions.Count != errors) return false;

        // Omega is the error evaluator: the syndrome polynomial times sigma, truncated to ecCount
        // terms.
        var omega = new byte[ecCount];
        for (int i = 0; i < ecCount; i++)
            for (int j = 0; j <= errors && j <= i; j++) omega[i] ^= Mul(syndromes[i - j], sigma[j]);

        foreach (int position in positions)
        {
            byte xInverse = Pow(-position);
            byte x = Pow(position);

            byte numerator = 0;
            byte evaluate = 1;
            for (int i = 0; i < ecCount; i++)
            {
                numerator ^= Mul(omega[i], evaluate);
                evaluate = Mul(evaluate, xInverse);
            }

            // Formal derivative of the locator: odd coefficients lose one copy of X, and in
            // GF(256) an extra factor of two kills the even ones outright.
            byte denominator = 0;
            evaluate = 1;
            byte stepSquared = Mul(xInverse, xInverse);
            for (int i = 1; i <= errors; i += 2)
            {
                denominator ^= Mul(sigma[i], evaluate);
                evaluate = Mul(evaluate, stepSquared);
            }

            if (denominator == 0) return false;

            // Because the syndromes start at power zero, Forney's quotient is multiplied by X.
            byte magnitude = Mul(x, Div(numerator, denominator));
            block[n - 1 - position] ^= magnitude;
        }

        // Recomputes every syndrome, so a wrong correction returns false instead of being reported
        // as repaired.
        for (int i = 0; i < ecCount; i++)
        {
            byte eval = 0;
            byte x = Pow(i);
            foreach (byte b in block) eval = (byte)(Mul(eval, x) ^ b);
            if (eval != 0) return false;
        }

        return true;
    }
}
