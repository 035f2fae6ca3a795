using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BakeryManager.Data;

/// <summary>
/// Pre-fills the new-order form from a conversation, so it does not have to be
/// typed twice. Labelled lines are read first, then values that stand alone on
/// a line, then what is said in the loose words. Lines that repeat the agent's
/// own reply are left out.
/// </summary>
public static class OrderTextReader
{
    /// <summary>A local seven-digit number, with or without the 960 country code.</summary>
    private const string PhonePattern = @"(?<!\d)(?:\+?960[\s-]?)?([79]\d{2})[\s-]?(\d{4})(?!\d)";

    public static Found Read(string text,
                       DateTime today,
                       Choices choices,
                       string? own = null,
                       IReadOnlyCollection<ReaderLesson>? lessons = null)
    {
        (var orderPart, var ownNumbers, var ownLinesSeen) = WithoutOwnLines(text.Replace("\r\n", "\n"), own?.Replace("\r\n", "\n"));
        // Learned labels are rewritten before Answers runs, so a label learned as "Name" is then
        // read exactly like a written "Name:" line.
        text = WithLearnedLabels(orderPart, lessons);
        // Labelled lines go first because Answers removes them from the text, and the steps after
        // it must not read their values a second time.
        var asked = Answers(ref text, today.Date);
        // Unlabelled runs before the loose searches below, so a line it claims as a name or
        // address has its words kept out of size, flavour and zone matching.
        Unlabelled(ref text, asked, today.Date, choices.Zones, ownNumbers, ownLinesSeen);
        // Cake text is taken out before the phone and time searches, so digits inside quotes are
        // not read as a phone number or an hour.
        var cakeText = CakeTextIn(ref text);
        string? phone = null;
        // Take removes each match from the text, so the loop moves on to the next number; it stops
        // at the first number the agent did not write, or when none is left.
        while (phone is null)
        {
            // The capture groups drop the country code and separators, so "+960 777-1234" is kept
            // as "7771234", the same form held in ownNumbers.
            var found = Take(ref text, PhonePattern, m => m.Groups[1].Value + m.Groups[2].Value);
            if (found is null)
            {
                break;
            }
            // A number the agent wrote is not the customer's.
            if (!ownNumbers.Contains(found))
            {
                phone = found;
            }
        }
        // Time is taken before date, so "5:30" has been removed before the d/m date pattern could
        // see it.
        var looseTime = TimeIn(ref text);
        var looseDate = DateIn(ref text, today.Date);

        // Sizes, shapes and flavours are read from what is left after every earlier step has
        // removed its matches.
        var plain = Normal(text);
        var delivery = asked.Location is not null;
        // A pick-up in the agent's own reply decides the zone even though those lines were removed
        // from the text.
        var pickUp = ownLinesSeen.Any(l => Has(l, "pick up"));
        string? zone;
        if (!delivery)
        {
            zone = pickUp
                ? choices.Zones.FirstOrDefault(CakeOptions.IsPickUp) ?? CakeOptions.PickUp
                : Pick(plain, choices.Zones, ("pickup", CakeOptions.PickUp), ("pick up", CakeOptions.PickUp),
                                              ("collect", CakeOptions.PickUp), ("self pick", CakeOptions.PickUp));
        }
        else
        {
            // Only a labelled or claimed location makes an order a delivery, and then pick-up
            // zones are excluded. Learned places are tried only when no zone or alias is named in
            // the address.
            zone = Pick(Normal(asked.Location!), choices.Zones.Where(z => !CakeOptions.IsPickUp(z)),
                              ("hulhumale phase 1", "Phase 1"), ("hulhumale phase 2", "Phase 2")) ?? LearnedZone(asked.Location!, lessons);
        }
        var address = asked.Location is null
            ? null
            : asked.Location + (asked.Landmark is null ? "" : $" (landmark: {asked.Landmark})");

        return new Found(
            SizeIn(plain, choices.Sizes),
            Pick(plain, choices.Shapes, ("rectangular", "Rectangle"),
                                          ("circle", "Round"), ("heart shaped", "Heart")),
            Pick(plain, choices.Flavors, ("choc", "Chocolate"), ("choco", "Chocolate"),
                                          ("redvelvet", "Red Velvet"), ("gluten free choc", "Gluten-free chocolate")),
            Pick(plain, choices.Packagings, ("bento box", "Bento"), ("cake and cupcakes", "Cake + cupcakes")),
            zone,
            asked.Date ?? looseDate,
            asked.Time ?? looseTime,
            cakeText,
            asked.Phone ?? phone,
            asked.Name,
            address,
            delivery);
    }

    /// <summary>
    /// The part of a message that the reader is allowed to learn from: the
    /// customer's own words, with any write-up of our own reply removed.
    ///
    /// It is what the form is filled from as well, so that a short message and
    /// the same order pasted whole are read the same way.
    /// </summary>
    public static string CustomerPart(string text, string? own)
    {
        // Runs of blank lines left by removed lines are collapsed to one blank line.
        return Regex.Replace(WithoutOwnLines(text.Replace("\r\n", "\n"), own).text, @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Every line that repeats one of the agent's own lines, as it stands or
    /// with its numbers left out, is taken out, along with any line holding a
    /// long run of digits. The agent's lines that were seen and the phone
    /// numbers the agent wrote are handed back as well.
    /// </summary>
    private static (string text, HashSet<string> ownNumbers, List<string> ownLinesSeen) WithoutOwnLines(string text, string? own)
    {
        // Each line is keyed by LineKey, which lower-cases and strips accents and punctuation, so
        // spacing and case changes in a pasted reply still match.
        var ownLines = (own ?? "").Split('\n')
            .Select(LineKey).Where(k => k.Length > 0).ToHashSet();
        // Only agent lines containing digits get a shape key, and the key needs at least three
        // characters, so a line of numbers alone never becomes a shape.
        var ownShapes = (own ?? "").Split('\n')
            .Where(l => Regex.IsMatch(l, @"\d"))
            .Select(ShapeKey).Where(s => s.Length >= 3).ToHashSet();
        // Phone numbers in the agent's own text are not the customer's.
        var ownNumbers = Regex.Matches(own ?? "", PhonePattern)
            .Select(m => m.Groups[1].Value + m.Groups[2].Value).ToHashSet();
        var lines = text.Split('\n');
        bool OwnLine(string line) => ownLines.Contains(LineKey(line)) ||
            // A line with numbers is also the agent's when it matches one of
            // the agent's lines once the numbers are taken out.
            Regex.IsMatch(line, @"\d") && ownShapes.Contains(ShapeKey(line));
        // The keys of the agent's lines that were seen are returned for later checks, such as
        // whether the reply mentioned pick up or delivery.
        var ownLinesSeen = lines.Where(OwnLine).Select(LineKey).ToList();
        text = string.Join("\n", lines.Where(l => !OwnLine(l) &&
            // A line holding ten or more digits in a row is dropped as well, unless they are a
            // phone written after 960.
            !Regex.IsMatch(l, @"(?!960[79]\d{6}(?!\d))\d{10,}")));
        return (text, ownNumbers, ownLinesSeen);
    }

    /// <summary>
    /// Reads, out of what remains, the values that stand alone on a line: a
    /// phone number, a time or a date, a landmark or an address, and, in a
    /// written-up order, the location and the customer's name.
    /// </summary>
    private static void Unlabelled(ref string text, Asked asked, DateTime today,
                                   IEnumerable<string> zones,
                                   HashSet<string> ownNumbers, List<string> ownLinesSeen)
    {
        // Blank lines are dropped, so the indexes in kind and used refer only to non-empty trimmed
        // lines.
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0)
        {
            return;
        }
        var kind = new string?[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            var original = lines[i];
            var line = original;
            // The whole line has to be the phone number; a number inside a sentence is left for
            // the later search.
            var m = Regex.Match(original, "^" + PhonePattern + "$");
            string? phoneOnThisLine = m.Success && !ownNumbers.Contains(m.Groups[1].Value + m.Groups[2].Value)
                ? m.Groups[1].Value + m.Groups[2].Value : null;
            // A line that is only an hour from 1 to 12, with or without
            // minutes, is a time; 1–8 are read as the afternoon.
            var justATime = Regex.Match(original, @"^(\d{1,2})(?:[:\.](\d{2}))?$");
            // A bare 1 to 12 goes to Afternoon, so "5" becomes 17:00. Anything else, such as "17"
            // or "5pm", goes to the full time search.
            TimeSpan? timeOnThisLine = phoneOnThisLine is not null ? null
                : !justATime.Success || int.Parse(justATime.Groups[1].Value) is < 1 or > 12 ? TimeIn(ref line)
                : Afternoon(int.Parse(justATime.Groups[1].Value),
                              justATime.Groups[2].Success ? int.Parse(justATime.Groups[2].Value) : 0);
            // A bare number is never also tried as a date, so "12" cannot end up as both a time
            // and the 12th.
            DateTime? dateOnThisLine = phoneOnThisLine is not null || justATime.Success
                ? null : DateIn(ref line, today);
            // The line counts as nothing but a date or time only when every word left is filler or
            // punctuation, so "tomorrow please" qualifies and "tomorrow near the park" does not.
            var nothingLeft = Normal(line).Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w =>
                Filler.Contains(w) || w.All(char.IsPunctuation));
            if (phoneOnThisLine is not null)
            {
                asked.Phone ??= phoneOnThisLine;
                kind[i] = "detail";
            }
            else if ((timeOnThisLine is not null || dateOnThisLine is not null)
                    && (nothingLeft || justATime.Success))
            {
                asked.Time ??= timeOnThisLine;
                asked.Date ??= dateOnThisLine;
                kind[i] = "detail";
            }
            else if (Regex.IsMatch(original, @"(?i)^(near|opposite|opp\.?|next to|behind|beside|in ?front of|across|close to)\b"))
            {
                kind[i] = "landmark";
            }
            else if (LooksLikeAddress(original, zones))
            {
                kind[i] = "location";
            }
        }
        // The other unlabelled lines are only claimed when the message reads
        // as a written-up order: two of the agent's own lines seen, or two
        // details among lines that are all short.
        var details = kind.Count(k => k == "detail");
        // Without this check, a chatty message's short lines could be taken as names or addresses.
        var writtenUp = ownLinesSeen.Count >= 2 ||
            (details >= 2 && lines.All(l => l.Length <= 60));
        if (!writtenUp)
        {
            return;
        }
        var used = new bool[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            if (kind[i] == "detail")
            {
                used[i] = true;
            }
            else if (kind[i] == "landmark" && asked.Landmark is null)
            {
                asked.Landmark = lines[i]; used[i] = true;
            }
            else if (kind[i] == "location" && asked.Location is null)
            {
                asked.Location = lines[i]; used[i] = true;
            }
        }

        // detailLine is the first detail line; in a write-up, unclaimed lines above it are taken
        // as the address and lines below it as the name.
        var detailLine = Array.IndexOf(kind, "detail");
        // Lines before the details become an address only when the agent's reply spoke of delivery
        // or location, or when at least four lines were classified.
        var detailsAreTheWriteUp = ownLinesSeen.Any(l =>
            l.Contains("deliver") || l.Contains("location")) ||
            details + kind.Count(k => k != null && k != "detail") >= 4;
        for (var i = 0; i < lines.Count; i++)
        {
            if (used[i])
            {
                continue;
            }
            if (detailLine >= 0 && i < detailLine && detailsAreTheWriteUp)
            {
                if (asked.Location is null)
                {
                    asked.Location = lines[i];
                }
                else if (asked.Landmark is null)
                {
                    asked.Landmark = lines[i];
                }
                else
                {
                    // Once both the location and landmark are set, further lines above the details
                    // are left in the text.
                    continue;
                }
            }
            else if ((detailLine < 0 || i > detailLine) && asked.Name is null && LooksLikeName(lines[i]))
            {
                asked.Name = lines[i].TrimStart('@');
            }
            else
            {
                continue;
            }
            used[i] = true;
        }
        // Only the unused lines go back into the text, so claimed values do not feed the loose
        // matching.
        text = string.Join("\n", lines.Where((_, i) => !used[i]));
    }

    /// <summary>
    /// A bare hour from 1 to 8 is taken as the afternoon, so 1 becomes 13:00;
    /// 9–11 are read as they are.
    /// </summary>
    private static TimeSpan Afternoon(int hour, int minute) =>
        new(hour is >= 1 and <= 8 ? hour + 12 : hour % 24, minute, 0);

    /// <summary>
    /// Any non-pick-up zone named in the line is enough to mark it as an address.
    /// </summary>
    private static bool LooksLikeAddress(string line, IEnumerable<string> zones) =>
        // A line that names one of the agent's own areas is the address
        // itself, whatever else it says about it.
        zones.Any(z => !CakeOptions.IsPickUp(z) && Has(Normal(line), z)) ||
        Regex.IsMatch(line, @"(?i)\b(phase|magu|goalhi|hingun|road|street|flat|floor|apartment|apt|tower|villa|hiyaa|block|lot|plot|building|residence|hulhumal[eé]|vilimal[eé]|mal[eé])\b") ||
        // A short abbreviated prefix such as "H." or "Ma." before the rest of
        // the address.
        Regex.IsMatch(line, @"^[A-Z][A-Za-z]{0,2}\.\s+[A-Za-z]");

    private static bool LooksLikeName(string line) =>
        // Short, at most four words of letters, and not one of the customer's
        // own replies which happen to be short.
        line.Length <= 40 && !NotNames.Contains(Normal(line).Trim())
            && line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 4
            && Regex.IsMatch(line, @"^@?\p{L}[\p{L}\p{N}_.' -]*$");

    // "ok" and "hi" are how a customer answers, so may not be taken as one.
    private static readonly HashSet<string> NotNames = ["hi", "hello", "hey", "thanks",
        "thank you", "thankyou", "thank u", "ok", "okay", "sure", "done", "yes", "noted",
        "alright", "great", "perfect", "tq", "ty"];

    private static readonly HashSet<string> Filler = ["at", "on", "by", "around", "about",
        "before", "after", "the", "of", "pm", "am", "between", "and", "to", "please", "pls",
        "plz", "inshallah", "insha", "allah", "this", "next", "coming", "evening",
        "afternoon", "morning"];

    private static readonly string[] Months = ["jan", "feb", "mar", "apr", "may", "jun",
        "jul", "aug", "sep", "oct", "nov", "dec"];

    private static readonly string[] Days = ["sun", "mon", "tue", "wed", "thu", "fri", "sat"];

    // The values read from labelled lines; a time-shaped value under "Name:"
    // is kept as a name rather than taken for a time.
    private sealed class Asked
    {
        public DateTime? Date;
        public TimeSpan? Time;
        public string? Phone;
        public string? Name;
        public string? Location;
        public string? Landmark;
    }

    private static Asked Answers(ref string text, DateTime today)
    {
        DateTime? date = null;
        TimeSpan? time = null;
        string? phone = null, name = null, location = null, landmark = null;

        // The negative lookahead keeps "name on cake:" from being read as the customer's name.
        // Every other label that is not matched below is treated as a phone label.
        var writeup = new Regex(
            @"(?im)^[ \t]*(time|date|day|contact(?:[ \t]*(?:no|number))?\.?|phone|mobile|number|name(?![ \t]+on\b)|location|address|land[ \t]*mark)" +
            @"[ \t]*[:\-–=]+[ \t]*(\S.*?)[ \t]*$");
        foreach (Match line in writeup.Matches(text))
        {
            // "5 . 30" and "5:30" are both made into "5:30" before the time is read.
            var value = Regex.Replace(line.Groups[2].Value, @"(\d)\s*[:.]\s*(\d{2})\b", "$1:$2");
            // The first two letters choose the field: "ti" time, "da" date/day, "na" name,
            // "lo"/"ad" location, "la" landmark. Contact, phone, mobile and number fall to the
            // default.
            switch (line.Groups[1].Value.ToLowerInvariant()[..2])
            {
                case "ti" when time is null:
                    var bare = Regex.Match(value, @"^(\d{1,2})(?::(\d{2}))?$");
                    time = bare.Success
                        ? Afternoon(int.Parse(bare.Groups[1].Value), bare.Groups[2].Success ? int.Parse(bare.Groups[2].Value) : 0)
                        : TimeIn(ref value);
                    break;
                case "da" when date is null:
                    date = DateIn(ref value, today);
                    break;
                // A "name" value longer than 60 characters is ignored, and a leading @ handle
                // marker is stripped.
                case "na" when name is null && value.Length <= 60:
                    name = value.TrimStart('@');
                    break;
                case "lo" or "ad" when location is null:
                    location = value;
                    break;
                case "la" when landmark is null:
                    landmark = value;
                    break;
                // A repeat of an already filled label is ignored, so the first value wins and the
                // repeat is not read as a phone.
                case "ti" or "da" or "na" or "lo" or "ad" or "la":
                    break;
                default:
                    phone ??= Regex.Match(value, PhonePattern) is { Success: true } d
                        ? d.Groups[1].Value + d.Groups[2].Value : null;
                    break;
            }
        }
        // Every labelled line is removed, including ones whose value was ignored.
        text = writeup.Replace(text, "");
        return new Asked { Date = date, Time = time, Phone = phone, Name = name, Location = location, Landmark = landmark };
    }

    // ---------------------------------------------------------------- shared

    /// <summary>Lower case, unaccented and single-spaced, for matching off.</summary>
    private static string Normal(string text)
    {
        var sb = new StringBuilder();
        var nfd = text.Normalize(NormalizationForm.FormD);
        foreach (var c in nfd)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        // The result is padded with a space at each end. Dots and double quotes are kept, so inch
        // marks and "H." prefixes survive.
        return " " + Regex.Replace(sb.ToString().ToLowerInvariant().Replace('-', ' '), @"[^\w\.""]+", " ") + " ";
    }

    internal static string LineKey(string line) => Normal(line).Trim();

    internal static string ShapeKey(string line) =>
        Regex.Replace(Regex.Replace(Normal(line), @"\d+", " "), @"\s+", " ").Trim();

    /// <summary>
    /// The lookarounds make only whole words match: "choc" does not match inside "chocolate".
    /// </summary>
    private static bool Has(string words, string phrase) =>
        Regex.IsMatch(words, @"(?<![\w])" + Regex.Escape(Normal(phrase).Trim()) + @"(?![\w])");

    /// <summary>
    /// The longest choice said, else one of the known ways of saying it. Without
    /// the choice's own name it is given back as the agent's name for the same
    /// thing, so a flavor phrased as "choco" becomes "Chocolate".
    /// </summary>
    private static string? Pick(string words, IEnumerable<string> choices, params (string synonym, string means)[] aliases)
    {
        var options = choices.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
        // The longest option wins, so "Red Velvet" beats "Red" when both are named. Aliases are
        // used only when no option is named, and map to the matching option's exact spelling if
        // there is one.
        return options.Where(c => Has(words, c)).OrderByDescending(c => c.Length).FirstOrDefault()
            ?? aliases.Where(a => Has(words, a.synonym))
                       .Select(a => options.FirstOrDefault(c => string.Equals(c, a.means, StringComparison.OrdinalIgnoreCase)) ?? a.means).FirstOrDefault();
    }

    private static string? SizeIn(string words, IEnumerable<string> sizes)
    {
        var list = sizes.ToList();
        string? Format(string size) => list.FirstOrDefault(s => string.Equals(s.Trim(), size, StringComparison.OrdinalIgnoreCase)) ?? size;

        var inch = Regex.Match(words, @"(\d{1,2}(?:\.\d)?)\s*(?:inch(?:es)?|in|"")(?!\w)");
        if (inch.Success)
        {
            // Layers default to 1. "8 inch 2 layers" becomes "8 inch 2L", and it is matched to a
            // listed size ignoring case.
            var layers = Regex.Match(words, @"(\d)\s*(?:l|layers?|tiers?)(?!\w)") is { Success: true } l ? int.Parse(l.Groups[1].Value)
                : Has(words, "double layer") || Has(words, "two layer") ? 2
                : Has(words, "triple layer") || Has(words, "three layer") ? 3 : 1;
            return Format(inch.Groups[1].Value + " inch" + (layers > 1 ? $" {layers}L" : ""));
        }
        var pound = Regex.Match(words, @"(\d(?:\.\d)?)\s*(?:pounds?|lbs?)(?!\w)");
        if (pound.Success)
        {
            return Format(pound.Groups[1].Value + " pound");
        }
        // If no number is given, only sizes without digits are matched by name, and then codes of
        // the form A plus one digit.
        return list.Where(s => !Regex.IsMatch(s, @"\d")).FirstOrDefault(s => Has(words, s))
            ?? list.FirstOrDefault(s => Regex.IsMatch(s, @"^A\d$", RegexOptions.IgnoreCase) && Has(words, s));
    }

    /// <summary>The text to write on the cake, and the ways it is asked for.</summary>
    private static string? CakeTextIn(ref string text)
    {
        // Quotes straight after a digit are skipped, so 8" stays an inch mark and is not taken as
        // the start of the cake text.
        var quoted = Take(ref text, "(?<!\\d)[\"“”]([^\"“”\\n]{1,80})[\"“”]|‘([^‘’\\n]{1,80})’",
            m => (m.Groups[1].Success ? m.Groups[1] : m.Groups[2]).Value.Trim());
        return quoted ?? Take(ref text,
            @"(?i)\b(?:write|written|writing|text|saying|says)\s*(?:on (?:it|the cake|top)\s*)?[:\-]?\s*([^,\.\n]{2,60})",
            m => m.Groups[1].Value.Trim());
    }

    /// <summary>12 hour and 24 hour times, said in either style.</summary>
    private static TimeSpan? TimeIn(ref string text)
    {
        var value = Take(ref text, @"(?i)\b(\d{1,2})(?:[:\.](\d{2}))?\s*(a\.?m\.?|p\.?m\.?)(?!\w)",
            m =>
            {
                // % 12 makes 12am 0:00 and 12pm 12:00; "7pm" becomes 19:00.
                var hour = int.Parse(m.Groups[1].Value) % 12 + (m.Groups[3].Value.StartsWith("p", StringComparison.OrdinalIgnoreCase) ? 12 : 0);
                return $"{hour}:{(m.Groups[2].Success ? m.Groups[2].Value : "00")}";
            })
            ?? Take(ref text, @"\b([01]?\d|2[0-3]):([0-5]\d)\b", m => m.Groups[1].Value + ":" + m.Groups[2].Value)
            ?? Take(ref text, @"(?i)\bnoon\b", _ => "12:00")
            ?? Take(ref text, @"(?i)\bat\s+(\d{1,2})(?![\d:/\-\w])(?!\s*(?:inch|in\b|""|pound|lb|layer|tier))",
                m => { var h = int.Parse(m.Groups[1].Value); return h is >= 1 and <= 8 ? $"{h + 12}:00" : $"{h}:00"; });
        // Values of a day or more, such as "13pm" giving 25:00, are dropped.
        return value is not null && TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var t) && t < TimeSpan.FromDays(1) ? t : null;
    }

    /// <summary>Dates as said in messages, from written-out dates and month names down to weekdays and a bare day of the month.</summary>
    private static DateTime? DateIn(ref string text, DateTime today)
    {
        DateTime? found = null;

        // Day comes first: "3/4" is 3 April. An impossible date leaves found null, yet the text is
        // still removed.
        Take(ref text, @"\b(\d{1,2})[/\-](\d{1,2})(?:[/\-](\d{2,4}))?\b",
            m => { found = Make(today, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                                m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : null); return ""; });

        var months = "(jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)(?:uary|ruary|ch|il|e|y|ust|tember|ober|ember)?";
        if (found is null)
        {
            Take(ref text, $@"(?i)\b(\d{{1,2}})(?:st|nd|rd|th)?\s+(?:of\s+)?{months}\b|\b{months}\s+(\d{{1,2}})(?:st|nd|rd|th)?\b",
                m =>
                {
                    var day = int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[4].Value);
                    var month = (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).ToLowerInvariant()[..3];
                    found = Make(today, day, Array.IndexOf(Months, month) + 1, null);
                    return "";
                });
        }

        if (found is null && Take(ref text, @"(?i)\b(day after tomorrow)\b", _ => "") is not null)
        {
            found = today.AddDays(2);
        }

        if (found is null && Take(ref text, @"(?i)\b(tomorrow|tmrw|tmr|tomoro|tommorow|tomorow)\b", _ => "") is not null)
        {
            found = today.AddDays(1);
        }

        if (found is null && Take(ref text, @"(?i)\b(today|tonight)\b", _ => "") is not null)
        {
            found = today;
        }

        if (found is null)
        {
            Take(ref text, @"(?i)\b(sun|mon|tue|tues|wed|thu|thur|thurs|fri|sat)(?:day|nesday|rsday|urday|sday)?\b",
                m => { var target = Array.IndexOf(Days, m.Groups[1].Value.ToLowerInvariant()[..3]);
                       // Today's weekday gives today and not next week: (target − today + 7) % 7
                       // is 0.
                       found = today.AddDays((target - (int)today.DayOfWeek + 7) % 7); return ""; });
        }

        if (found is null)
        {
            Take(ref text, @"(?i)\b(\d{1,2})(?:st|nd|rd|th)\b(?!\s*(?:birthday|bday|b'day|anniversary|year))",
                m => { var day = int.Parse(m.Groups[1].Value);
                       // An ordinal day already past this month moves to next month; "30th" in a
                       // shorter next month gives null.
                       found = Make(today, day, today.Month, today.Year) is { } d && d >= today
                           ? d : Make(today.AddMonths(1), day, today.AddMonths(1).Month, today.AddMonths(1).Year); return ""; });
        }

        return found;
    }

    private static DateTime? Make(DateTime today, int day, int month, int? year)
    {
        if (month is < 1 or > 12 || day < 1)
        {
            return null;
        }
        var y = year is null ? today.Year : year.Value < 100 ? 2000 + year.Value : year.Value;
        if (day > DateTime.DaysInMonth(y, month))
        {
            return null;
        }
        var date = new DateTime(y, month, day);
        // A date with no year that is already past is moved to next year; a two-digit year becomes
        // 20xx.
        return year is null && date < today ? date.AddYears(1) : date;
    }

    /// <summary>Takes the first match out of the text, leaving a space in its place, and gives back the value made from it.</summary>
    private static string? Take(ref string text, string pattern, Func<Match, string> value)
    {
        var match = Regex.Match(text, pattern);
        if (!match.Success)
        {
            return null;
        }
        // A space replaces the match, so the words on either side do not join into a new word.
        text = text.Remove(match.Index, match.Length).Insert(match.Index, " ");
        return value(match);
    }

    // -------------------------------------------------------------- learning

    /// <summary>The form a customer's label is known by, to the form's own words and to a saved one.</summary>
    public static string LabelKey(string label) => Normal(label).Trim();

    private static readonly HashSet<string> KnownLabels = ["time", "date", "day",
        "contact", "contact no", "contact number", "phone", "mobile", "number",
        "name", "location", "address", "landmark", "land mark",
        "write", "written", "writing", "text", "saying", "says"];

    /// <summary>
    /// Turns a message into lessons by comparing it with the order it was saved
    /// as. A label the reader does not know, whose value matches one of the
    /// saved fields, is learned as that field; and when the reader missed the
    /// delivery area, a word of the address is learned as pointing at it.
    /// </summary>
    public static List<ReaderLesson> Learn(string message, string? own, Found read, SavedOrder saved)
    {
        var lessons = new List<ReaderLesson>();

        // Only the lines the customer wrote are read: this app's own write-up
        // adds the same label and phone back in, and reading those would teach
        // it its own output.
        foreach (var line in CustomerPart(message, own).Split('\n'))
        {
            var pair = LabelLine.Match(line);
            // Only labels the reader does not already know are learned.
            if (!pair.Success || LabelKey(pair.Groups[1].Value) is not { Length: > 0 } key || KnownLabels.Contains(key))
            {
                continue;
            }

            var value = pair.Groups[2].Value.Trim();
            string? means =
                saved.Phone is { Length: > 0 } phone && Regex.Replace(value, @"\D", "").Contains(phone) ? "Contact"
                : saved.Name is { } name && string.Equals(value.TrimStart('@'), name, StringComparison.OrdinalIgnoreCase) ? "Name"
                : saved.CakeText is { } text && string.Equals(value.Trim('"', '“', '”', '\''), text, StringComparison.OrdinalIgnoreCase) ? "Text"
                : saved.Delivery && value.Length >= 3 && (saved.Address?.Contains("(landmark: " + value + ")", StringComparison.OrdinalIgnoreCase) ?? false) ? "Landmark"
                : saved.Delivery && value.Length >= 3 && (saved.Address?.Contains(value, StringComparison.OrdinalIgnoreCase) ?? false) ? "Location"
                : saved.Time is { } savedTime && ReadTime(value) is { } time && time == savedTime ? "Time"
                : saved.Date is { } savedDate && ReadDate(value, savedDate.AddDays(-1)) is { } readDate && readDate == savedDate ? "Date"
                : null;
            if (means is not null)
            {
                lessons.Add(new ReaderLesson { Kind = ReaderLesson.Label, Said = key, Means = means });
            }
        }

        // A place is only learned for a delivery whose area the reader did not
        // get right.
        if (saved.Delivery && saved.Zone is { } zone && !CakeOptions.IsPickUp(zone)
            && !string.Equals(read.Zone, zone, StringComparison.OrdinalIgnoreCase)
            && saved.Address is { } address && PlaceKey(address) is { } place)
        {
            lessons.Add(new ReaderLesson { Kind = ReaderLesson.Place, Said = place, Means = zone });
        }

        return lessons;
    }

    private static readonly Regex LabelLine = new(@"^[ \t]*(\p{L}[\p{L} .']{0,24}?)[ \t]*[:\-–=]+[ \t]*(\S.*?)[ \t]*$");

    // Words that many addresses share, so they must never become the name of a place.
    private static readonly HashSet<string> NotPlaces = ["h", "m", "ma", "g", "hdh",
        "house", "flat", "floor", "apartment", "apt", "near", "opposite", "the",
        "no", "lot", "block", "road", "magu", "goalhi", "hingun", "phase",
        "street", "building", "tower", "villa", "hulhumale", "male", "vilimale",
        "residence", "plot", "level", "room", "landmark"];

    /// <summary>What keeps an address matching the next time it is written: its first word that is neither a number nor one every address shares.</summary>
    public static string? PlaceKey(string address) =>
        Normal(address.Split('(', ',')[0]).Split(' ', StringSplitOptions.RemoveEmptyEntries)
              .FirstOrDefault(w => w.Length >= 3 && !w.Any(char.IsDigit) && !NotPlaces.Contains(w.Trim('.')));

    /// <summary>The time a customer wrote, read back into a time the way the reader reads one.</summary>
    public static TimeSpan? ReadTime(string value)
    {
        value = Regex.Replace(value, @"(\d)\s*[:.]\s*(\d{2})\b", "$1:$2");
        var bare = Regex.Match(value.Trim(), @"^(\d{1,2})(?::(\d{2}))?$");
        return bare.Success
            ? Afternoon(int.Parse(bare.Groups[1].Value), bare.Groups[2].Success ? int.Parse(bare.Groups[2].Value) : 0)
            : TimeIn(ref value);
    }

    /// <summary>The date a customer wrote, read the way the reader reads one, without disturbing the value itself.</summary>
    public static DateTime? ReadDate(string value, DateTime today) => DateIn(ref value, today.Date);

    /// <summary>Rewrites each line under a learned label to the field that label was learned to mean.</summary>
    private static string WithLearnedLabels(string text, IReadOnlyCollection<ReaderLesson>? lessons)
    {
        var labels = (lessons ?? Array.Empty<ReaderLesson>()).Where(l => l.Kind == ReaderLesson.Label)
            .GroupBy(l => l.Said).ToDictionary(g => g.Key, g => g.MaxBy(l => l.Times)!.Means);
        if (labels.Count == 0)
        {
            return text;
        }
        return string.Join("\n", text.Split('\n').Select(line =>
            LabelLine.Match(line) is { Success: true } m && labels.TryGetValue(LabelKey(m.Groups[1].Value), out var means)
                ? means + ": " + m.Groups[2].Value : line));
    }

    /// <summary>
    /// The delivery area an address belongs to, when a place learned from
    /// earlier orders is named in it. Where they disagree, the area learned
    /// most often wins.
    /// </summary>
    private static string? LearnedZone(string location, IReadOnlyCollection<ReaderLesson>? lessons) =>
        (lessons ?? Array.Empty<ReaderLesson>()).Where(l => l.Kind == ReaderLesson.Place && Has(Normal(location), l.Said))
            .GroupBy(l => l.Means).OrderByDescending(g => g.Sum(l => l.Times)).FirstOrDefault()?.Key;
    public record Choices(IEnumerable<string> Sizes, IEnumerable<string> Shapes,
                          IEnumerable<string> Flavors, IEnumerable<string> Packagings,
                          IEnumerable<string> Zones);

    public record Found(string? Size, string? Shape, string? Flavor, string? Packaging,
                        string? Zone, DateTime? Date, TimeSpan? Time, string? CakeText,
                        string? Phone, string? Name = null, string? Address = null,
                        bool Delivery = false)
    {
        /// <summary>
        /// Delivery is not counted, as it is never null.
        /// </summary>
        public int Count => new object?[] { Size, Shape, Flavor, Packaging, Zone, Date, Time, CakeText, Phone, Name, Address }.Count(x => x is not null);
    }
}
