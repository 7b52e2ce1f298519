/*
 * Validates and normalizes each raw text value of a payment QR request for the SPAYD and EPC
 * formats. PaymentQrInput carries the values as entered. Each Check method takes one value and
 * returns the cleaned value through an out parameter, plus a PaymentQrProblem or null. Problems
 * from the IBAN, amount and currency checks are blocking. The other checks report a non-blocking
 * problem and leave their out value null, so the field is dropped while the QR code can still be
 * built. Empty optional values give neither a value nor a problem.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NetReporter.Payments;

/// <summary>
/// Hodnota, která nesedí do pole SPAYD/EPC. <paramref name="Blocking"/> = QR kód nejde vytvořit;
/// jinak jen varování a pole se vynechá.
/// </summary>
internal sealed record PaymentQrProblem(string Property, string Message, bool Blocking);

/// <summary>Vstup pro tvorbu platebního QR kódu: jednotlivé hodnoty jako texty.</summary>
internal sealed class PaymentQrInput
{
    /// <summary>IBAN nebo číslo účtu [předčíslí-]číslo/banka — znak <c>/</c> ho odliší.</summary>
    public string? Iban { get; init; }

    /// <summary>
    /// Each string property here holds raw user text. The matching Check method below trims, parses
    /// and validates it.
    /// </summary>
    public string? Bic { get; init; }
    public string? Amount { get; init; }
    public string? Currency { get; init; }
    public string? Vs { get; init; }
    public string? Ss { get; init; }
    public string? Ks { get; init; }
    public string? Message { get; init; }
    public string? RecipientName { get; init; }

    /// <summary>Datum splatnosti.</summary>
    public string? DueDate { get; init; }

    /// <summary>ISO 11649 referenční číslo věřitele (RF…) pro EPC.</summary>
    public string? Reference { get; init; }

    /// <summary>
    /// Parsed by CheckAltAccounts: comma-separated entries, each an account optionally followed by
    /// "+BIC".
    /// </summary>
    public string? AltAccounts { get; init; }
    /// <summary>
    /// Notification type and address are checked together in CheckNotification. Neither is used
    /// unless both are valid.
    /// </summary>
    public string? NotificationType { get; init; }
    public string? NotificationAddress { get; init; }
    /// <summary>
    /// Parsed by CheckRetryDays as an integer from 0 to MaxRetryDays.
    /// </summary>
    public string? RetryDays { get; init; }
    public bool Crc32 { get; init; }

    /// <summary>Kód účelu ISO 20022 (např. CHAR, SALA, TAXS, GDDS).</summary>
    public string? Purpose { get; init; }
}

/// <summary>Skládání a kontroly řetězců SPAYD a EPC QR kódu.</summary>
internal static class PaymentQrChecks
{
    // Nejvyšší délky textových polí SPAYD a EPC a limity nepovinných údajů.
    public const int SpaydMessageMaxLength = 60;
    public const int SpaydNameMaxLength = 35;
    public const int EpcNameMaxLength = 70;
    public const int EpcMessageMaxLength = 140;
    public const int MaxAltAccounts = 2;
    public const int MaxRetryDays = 30;

    /// <summary>
    /// Six letters, two alphanumerics and an optional three more, so only 8- or 11-character codes
    /// match.
    /// </summary>
    private static readonly Regex BicShape = new(@"^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$", RegexOptions.Compiled);
    /// <summary>
    /// Needs at least one digit, so an empty string does not match. Length limits are checked
    /// separately by the callers.
    /// </summary>
    private static readonly Regex DigitsOnly = new(@"^\d+$", RegexOptions.Compiled);
    private static readonly Regex CurrencyShape = new(@"^[A-Z]{3}$", RegexOptions.Compiled);
    /// <summary>
    /// Anchored only at the start, so text after the date part is allowed and is then read by the
    /// invariant parser.
    /// </summary>
    private static readonly Regex IsoDateStart = new(@"^\d{4}-\d{2}-\d{2}", RegexOptions.Compiled);

    // Telefon: nejvýše 12 číslic, případně s úvodním +. E-mail: nejvýše 64 znaků před @ a 255 za ním,
    // bez mezer a *.
    private static readonly Regex PhoneShape = new(@"^\+?\d{1,12}$", RegexOptions.Compiled);

    /// <summary>
    /// The character ranges cover printable ASCII except space (0x20) and '*' (0x2A). Control and
    /// non-ASCII characters are rejected in both parts.
    /// </summary>
    private static readonly Regex EmailShape = new(
        @"^[\x21-\x29\x2B-\x7E]{1,64}@[\x21-\x29\x2B-\x7E]{1,255}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Exactly four upper-case letters. CheckPurpose upper-cases first, so lower-case input is
    /// accepted.
    /// </summary>
    private static readonly Regex PurposeShape = new(@"^[A-Z]{4}$", RegexOptions.Compiled);

    /// <summary>Nejvyšší částka pro SPAYD.</summary>
    public static readonly decimal MaxSpaydAmount = 9999999.99m;

    /// <summary>Nejvyšší částka pro EPC QR kód.</summary>
    public static readonly decimal MaxEpcAmount = 999999999.99m;

    /// <summary>Nejmenší částka (jeden cent).</summary>
    public static readonly decimal MinAmount = 0.01m;

    /// <summary>
    /// Bílé a řídicí znaky (i konce řádků) sloučí do jedné mezery a ořízne okraje.
    /// </summary>
    public static string CleanText(string? text)
    {
        // Null, empty or whitespace-only text gives an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        var pendingSpace = false;
        // Each run of whitespace or control characters becomes a single space, so "a\r\n\tb"
        // becomes "a b".
        foreach (var c in text.Trim())
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                if (!pendingSpace)
                {
                    builder.Append(' ');
                }
                pendingSpace = true;
            }
            else
            {
                builder.Append(c);
                pendingSpace = false;
            }
        }
        // The second trim removes a space produced from a control character at either end, which
        // the first Trim does not strip.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Vyjme složené diakritické znaky a pak cokoliv mimo 0x20–0x7E
    /// (to vyhodí i € a typografické uvozovky).
    /// </summary>
    public static string ToAscii(string text)
    {
        var builder = new StringBuilder(text.Length);
        // FormD splits a letter such as "č" into "c" plus a combining mark. The mark is dropped
        // and the base letter kept, so "Žluťoučký" becomes "Zlutoucky". Characters with no ASCII
        // base are removed entirely.
        var decomposed = text.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var c = decomposed[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && c is >= (char)0x20 and <= (char)0x7E)
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Trailing spaces are trimmed after the cut, so the result can be shorter than max: "ab cd"
    /// with max 3 gives "ab".
    /// </summary>
    public static string Truncate(string text, int max) =>
        text.Length > max ? text[..max].TrimEnd() : text;

    /// <summary>IBAN nebo číslo účtu ve dvou tvarech (<c>/</c> odliší) na normalizovaný IBAN.</summary>
    public static PaymentQrProblem? CheckIban(string value, out string iban)
    {
        // Accepts both a Czech account (with '/') and an IBAN. A failure is blocking because no QR
        // code can be made without an account.
        if (IbanTools.TryToIban(value, out iban, out var error))
        {
            return null;
        }
        // Keeps the out value empty on every failure path.
        iban = string.Empty;
        return new PaymentQrProblem("iban", error, true);
    }

    /// <summary>
    /// Částka podle kultury, zaokrouhlená na dvě desetinná místa; musí být nejméně 0,01 a nejvýše
    /// limit zvoleného standardu. Prázdná částka se vynechá.
    /// </summary>
    public static PaymentQrProblem? CheckAmount(string value, CultureInfo culture, PaymentQrStandard standard, out decimal? amount)
    {
        amount = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        if (!NetReporter.Bindings.Functions.NumberText.TryParse(value, culture, out var parsed))
        {
            return new PaymentQrProblem("amount", $"Částku '{value.Trim()}' nelze přečíst jako číslo.", true);
        }

        // Rounding happens before the limit checks, so 0.005 becomes 0.01 and passes, while 0.004
        // becomes 0.00 and is rejected. Zero and negative amounts always fail here.
        var rounded = decimal.Round(parsed, 2, MidpointRounding.AwayFromZero);
        if (rounded < MinAmount)
        {
            return new PaymentQrProblem("amount", $"Částka {rounded.ToString("0.00", CultureInfo.InvariantCulture)} musí být kladná (nejméně 0,01).", true);
        }

        // Any standard other than Spayd uses the EPC limit.
        var maximum = standard == PaymentQrStandard.Spayd ? MaxSpaydAmount : MaxEpcAmount;
        if (rounded > maximum)
        {
            return new PaymentQrProblem("amount", $"Částka {rounded.ToString("0.00", CultureInfo.InvariantCulture)} je větší než nejvyšší povolená {maximum.ToString("0.00", CultureInfo.InvariantCulture)}.", true);
        }

        amount = rounded;
        return null;
    }

    public static PaymentQrProblem? CheckCurrency(string value, PaymentQrStandard standard, out string currency)
    {
        // Empty currency defaults per standard. SPAYD accepts any three-letter code, while EPC
        // then also requires EUR.
        var fallback = standard == PaymentQrStandard.Spayd ? "CZK" : "EUR";
        currency = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToUpperInvariant();
        if (!CurrencyShape.IsMatch(currency))
        {
            return new PaymentQrProblem("currency", $"Měna '{value?.Trim()}' není kód ISO 4217 (3 písmena).", true);
        }
        if (standard == PaymentQrStandard.Epc && currency != "EUR")
        {
            return new PaymentQrProblem("currency", $"EPC QR kód podporuje jen měnu EUR, ne '{currency}'.", true);
        }
        return null;
    }

    /// <summary>BIC je nepovinný; chybný vynechá, nezastaví.</summary>
    public static PaymentQrProblem? CheckBic(string value, out string? bic)
    {
        bic = null;
        // Spaces are removed and letters upper-cased before the shape check, so "abcd cz pp" is
        // accepted as "ABCDCZPP".
        var normalized = IbanTools.Normalize(value);
        if (normalized.Length == 0)
        {
            return null;
        }
        if (!BicShape.IsMatch(normalized))
        {
            return new PaymentQrProblem("bic", $"BIC '{normalized}' nemá 8 nebo 11 znaků ve tvaru banky; vynechán.", false);
        }
        bic = normalized;
        return null;
    }

    /// <summary>VS či SS: nepovinné, jen číslice, nejvýše 10, jinak se vynechá.</summary>
    public static PaymentQrProblem? CheckSymbol(string property, string? value, out string? digits)
    {
        // The property name comes from the caller, so one method serves both symbols and reports
        // under the right field.
        digits = null;
        var trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return null;
        }
        // Only the ends are trimmed, so inner spaces fail the digit check. An 11-digit symbol is
        // also rejected.
        if (!DigitsOnly.IsMatch(trimmed) || trimmed.Length > 10)
        {
            return new PaymentQrProblem(property, $"Symbol '{trimmed}' musí mít jen číslice a nejvýše 10 znaků; vynechán.", false);
        }
        digits = trimmed;
        return null;
    }

    /// <summary>
    /// Identifikátor příjemce pro SPAYD: nepovinný, jen číslice, nejvýše 16 znaků; chybný se vynechá.
    /// </summary>
    public static PaymentQrProblem? CheckSpaydReference(string value, out string? digits)
    {
        digits = null;
        var trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return null;
        }
        // Same rules as CheckSymbol but with a 16-digit limit.
        if (!DigitsOnly.IsMatch(trimmed) || trimmed.Length > 16)
        {
            return new PaymentQrProblem("reference", $"Identifikátor příjemce '{trimmed}' musí mít jen číslice a nejvýše 16 znaků; vynechán.", false);
        }
        digits = trimmed;
        return null;
    }

    /// <summary>ISO 11649 reference věřitele, nepovinná; chybná se vynechá.</summary>
    public static PaymentQrProblem? CheckEpcReference(string value, out string? reference)
    {
        reference = null;
        var normalized = IbanTools.Normalize(value);
        if (normalized.Length == 0)
        {
            return null;
        }
        // Uses the rotated mod 97 test from IbanTools on the whitespace-free, upper-case text.
        if (!IbanTools.IsValidRfReference(normalized))
        {
            return new PaymentQrProblem("reference", $"Reference '{normalized}' není platná reference věřitele ISO 11649 (RF…); vynechána.", false);
        }
        reference = normalized;
        return null;
    }

    public static PaymentQrProblem? CheckDate(string value, CultureInfo culture, out string? yyyyMMdd)
    {
        yyyyMMdd = null;
        var trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return null;
        }

        // Přijme RRRRMMDD, zápis začínající RRRR-MM-DD (invariantně) i datum podle kultury.
        var parsed = DateTime.TryParseExact(trimmed, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
            || (IsoDateStart.IsMatch(trimmed) && DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
            || DateTime.TryParse(trimmed, culture, DateTimeStyles.AllowWhiteSpaces, out date);
        if (!parsed)
        {
            return new PaymentQrProblem("dueDate", $"Datum splatnosti '{trimmed}' nelze přečíst; vynecháno.", false);
        }

        yyyyMMdd = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>Částka invariantně se dvěma desetinnými místy.</summary>
    public static string FormatAmount(decimal amount) =>
        amount.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Alternativní účty ve tvaru <c>IBAN+BIC,IBAN+BIC</c>; nejvýše dva, neplatné se vynechají.</summary>
    public static List<PaymentQrProblem> CheckAltAccounts(string value, out string? altAccounts)
    {
        var problems = new List<PaymentQrProblem>();
        altAccounts = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return problems;
        }

        var accepted = new List<string>();
        // Empty segments are removed, so "A,,B" and trailing commas give two entries.
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the first '+' splits the entry. The account part may be either an IBAN or a
            // Czech account with '/'.
            var plus = part.IndexOf('+', StringComparison.Ordinal);
            var accountPart = plus < 0 ? part : part[..plus];
            var bicPart = plus < 0 ? null : part[(plus + 1)..];

            if (!IbanTools.TryToIban(accountPart, out var iban, out var error))
            {
                problems.Add(new PaymentQrProblem("altAccounts", $"Alternativní účet '{accountPart.Trim()}' je neplatný ({error}); vynechán.", false));
                continue;
            }

            string? bic = null;
            if (bicPart is not null)
            {
                // An invalid BIC is reported, but the account is still kept, just without a BIC.
                var bicProblem = CheckBic(bicPart, out bic);
                if (bicProblem is not null)
                {
                    problems.Add(new PaymentQrProblem("altAccounts", bicProblem.Message, false));
                }
            }

            // The limit is checked after validation, so invalid entries do not use up a place.
            // Only the first two valid accounts are kept.
            if (accepted.Count >= MaxAltAccounts)
            {
                problems.Add(new PaymentQrProblem("altAccounts", $"Alternativních účtů je víc než {MaxAltAccounts} (specifikace SPAYD je nedoporučuje); '{iban}' vynechán.", false));
                continue;
            }

            accepted.Add(bic is null ? iban : $"{iban}+{bic}");
        }

        // Problems can be returned even when some accounts were accepted.
        altAccounts = accepted.Count == 0 ? null : string.Join(',', accepted);
        return problems;
    }

    /// <summary>Nepovinná notifikace (telefon nebo e-mail); chyba ji vynechá, nezastaví.</summary>
    public static PaymentQrProblem? CheckNotification(string? type, string? address, out string? notificationType, out string? notificationAddress)
    {
        notificationType = null;
        notificationAddress = null;

        var rawType = type?.Trim() ?? string.Empty;
        var rawAddress = address?.Trim() ?? string.Empty;
        // With both values empty, notification is left out without a problem.
        if (rawType.Length == 0 && rawAddress.Length == 0)
        {
            return null;
        }
        if (rawType.Length == 0)
        {
            return new PaymentQrProblem("notificationType", "Adresa notifikace (notificationAddress) vyžaduje kanál notificationType (Phone nebo Email); notifikace vynechána.", false);
        }

        // The aliases are matched case-insensitively and mapped to the letters P or E. A blank
        // character marks an unknown channel.
        var channel = rawType.ToUpperInvariant() switch
        {
            "PHONE" or "P" or "SMS" => 'P',
            "EMAIL" or "E" or "MAIL" => 'E',
            _ => ' ',
        };
        if (channel == ' ')
        {
            return new PaymentQrProblem("notificationType", $"Kanál notifikace '{rawType}' musí být Phone nebo Email; notifikace vynechána.", false);
        }
        if (rawAddress.Length == 0)
        {
            return new PaymentQrProblem("notificationAddress", "Kanál notifikace (notificationType) vyžaduje adresu notificationAddress; notifikace vynechána.", false);
        }

        // Spaces are removed from phone numbers only, so "+420 123" is checked as "+420123". Email
        // addresses are kept as typed apart from trimming.
        var normalizedAddress = channel == 'P' ? rawAddress.Replace(" ", string.Empty, StringComparison.Ordinal) : rawAddress;
        // The 320-character cap equals 64 + 1 + 255, the sum of the two part limits and the '@'.
        var shapeOk = channel == 'P' ? PhoneShape.IsMatch(normalizedAddress) : normalizedAddress.Length <= 320 && EmailShape.IsMatch(normalizedAddress);
        if (!shapeOk)
        {
            return new PaymentQrProblem("notificationAddress", channel == 'P'
                ? $"Telefon '{rawAddress}' musí mít nejvýše 12 číslic, případně s úvodním +; notifikace vynechána."
                : $"E-mail '{rawAddress}' nemá platný tvar (nejvýše 64 znaků před @ a 255 za ním, bez mezer a *); notifikace vynechána.", false);
        }

        // The channel goes out as the single letter "P" or "E".
        notificationType = channel.ToString();
        notificationAddress = normalizedAddress;
        return null;
    }

    /// <summary>Nepovinný počet dní opakování 0 až 30; jiná hodnota se vynechá.</summary>
    public static PaymentQrProblem? CheckRetryDays(string value, out int? days)
    {
        days = null;
        var trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return null;
        }
        // NumberStyles.None rejects signs, so negative values cannot parse and the lower bound of
        // 0 holds. Values too large for int also fail TryParse.
        if (!int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed > MaxRetryDays)
        {
            return new PaymentQrProblem("retryDays", $"Počet dní opakování '{trimmed}' musí být celé číslo 0 až {MaxRetryDays}; vynechán.", false);
        }
        days = parsed;
        return null;
    }

    public static PaymentQrProblem? CheckPurpose(string value, out string? purpose)
    {
        purpose = null;
        // Trimmed and upper-cased before matching. The message shows the trimmed original case.
        var upper = value?.Trim().ToUpperInvariant() ?? string.Empty;
        if (upper.Length == 0)
        {
            return null;
        }
        if (!PurposeShape.IsMatch(upper))
        {
            return new PaymentQrProblem("purpose", $"Kód účelu '{value?.Trim()}' musí mít 4 písmena (ISO 20022, např. CHAR nebo SALA); vynechán.", false);
        }
        purpose = upper;
        return null;
    }
}
