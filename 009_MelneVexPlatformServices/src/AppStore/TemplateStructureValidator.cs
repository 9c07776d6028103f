/*
 * Scans raw template text line by line for three YAML hazards and returns them as
 * TemplateStructureIssue records, each with 1-based positions, a fix hint and a source snapshot.
 * Validate first normalises line endings, then runs a regex pre-pass that reports every line whose
 * leading whitespace contains a tab. It then passes each line to ScanValue, which finds the
 * key-terminating colon and checks the inline value for an unquoted leading reserved indicator or
 * a placeholder followed by '.' or ':'. Tab issues are listed before value issues, so the result
 * isn't sorted by line overall, and one line can carry both kinds. The only instance state is the
 * logger, used to report a non-empty result.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore
{
    /// <summary>
    /// Single detection point for YAML-structural hazards in templates, such as the
    /// unquoted "{{subdomain}}.{{baseDomain}}" value described in
    /// docs/archive/APP_PACKAGE_CONTRACT.md §0.2.1 (legacy template format).
    ///
    /// When a template puts a placeholder mixed with structural characters on the right
    /// side of a YAML key-value pair WITHOUT quoting, YAML parsers downstream may
    /// misread the result and fail with errors far from the cause.
    ///
    /// This validator runs over the raw template text (NOT the rendered output) and
    /// returns actionable errors.
    ///
    /// Design notes:
    ///   - Works on the TEMPLATE text, not the rendered output. Rendering substitutes
    ///     the placeholder first; by then position info is lost.
    ///   - Conservative pattern set: tabs in indentation, unquoted values starting with
    ///     a reserved indicator, and unquoted values mixing a placeholder with '.' or ':'.
    ///   - Whitespace-insensitive within list-item markers ("- KEY: foo.{{baseDomain}}")
    ///     and ignores commented lines ("# NOTES: ...").
    /// </summary>
    public sealed class TemplateStructureValidator
    {
        /// <summary>
        /// Used only for the warning summary at the end of Validate; all scanning is static, so an
        /// instance keeps nothing between calls.
        /// </summary>
        private readonly ILogger<TemplateStructureValidator> _logger;

        public TemplateStructureValidator(ILogger<TemplateStructureValidator> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Scans a raw (unrendered) template for YAML-structural hazards. Never throws;
        /// returns issues that the caller can merge into a larger validation report or
        /// throw on if Severity.Error.
        ///
        /// <para><paramref name="templatePath"/> is used only for error messages.</para>
        /// </summary>
        public IReadOnlyList<TemplateStructureIssue> Validate(string template, string templatePath = null)
        {
            // Collected in scan order: all tab issues first, then at most one value issue per line
            // from ScanValue.
            var issues = new List<TemplateStructureIssue>();
            // Null or empty input yields an empty list and logs nothing.
            if (string.IsNullOrEmpty(template)) return issues;
            // CRLF is replaced before lone CR so a Windows line break becomes one '\n', not two,
            // which keeps line numbers equal to the source's.
            string normalized = template.Replace("\r\n", "\n").Replace('\r', '\n');
            // A final newline leaves a trailing empty element, which ScanValue skips as a blank
            // line.
            string[] lines = normalized.Split('\n');

            // ── Tab-in-indentation pre-pass ────────────────────────────────────────
            // YAML forbids tabs as indentation characters. The pass runs over the raw
            // template so the reported line/column point at the source, not at the
            // rendered output.
            //
            // The regex anchors at line start and walks the leading-whitespace run
            // (multi-tab keys, mixed space/tab, blank lines of tabs only). Any tab in
            // that run flags an issue.
            foreach (System.Text.RegularExpressions.Match m in LeadingTab.Matches(normalized))
            {
                // Multiline '^' gives at most one match per line; for " \t\tname: x" the lead
                // group is " \t", so the reported column is 3, the last tab in the run.
                int absLine = LineNumber(normalized, m.Index);
                // The greedy "lead" group stops right before the last tab of the leading
                // run, so the caret lands on that tab (1-based column).
                int column = m.Groups["lead"].Length + 1;
                // LineText re-splits the normalised text for each tab issue to get the snapshot,
                // whereas ScanValue issues take the line directly.
                issues.Add(new TemplateStructureIssue(
                    Code:         "tab_in_indentation",
                    Severity:     TemplateStructureSeverity.Error,
                    Line:         absLine,
                    Column:       column,
                    Message:      $"Line begins with a tab character at column {column}.",
                    Fix:          "Replace tabs with two-space indentation. Most editors " +
                                  "have a \"convert tabs to spaces\" toggle.",
                    SourceLine:   LineText(normalized, absLine),
                    TemplatePath: templatePath));
            }
            for (int i = 0; i < lines.Length; i++)
            {
                int absLine = i + 1;
                string line = lines[i];
                // ScanValue's bool result isn't needed here because any issue it finds is already
                // appended to the shared list.
                _ = ScanValue(line, absLine, templatePath, issues);
            }

            // Nothing is logged for a clean template; the "<inline>" fallback appears only in the
            // log, and the issues keep a null TemplatePath.
            if (issues.Count > 0)
            {
                _logger.LogWarning("[TemplateStructureValidator] Found {N} issue(s) in {Path}",
                    issues.Count, templatePath ?? "<inline>");
            }
            return issues;
        }

        // ─── Value scanner ────────────────────────────────────────────────────────────

        /// <summary>
        /// YAML-spec lexical detector for the inline value of a key-value line. Adds an
        /// issue and returns true if the unquoted value begins with a YAML reserved
        /// indicator character (* &amp; ! % @ `) or mixes a {{...}} placeholder with a
        /// following '.' or ':'. Returns false otherwise.
        /// </summary>
        private static bool ScanValue(string line, int lineNo, string templatePath,
                                      List<TemplateStructureIssue> issues)
        {
            // Comment line — skip entirely.
            string trimmed = line.TrimStart();
            // Whitespace-only lines are skipped along with comments, since they can't hold a
            // key-value pair.
            if (trimmed.Length == 0) return false;
            if (trimmed.StartsWith("#")) return false;

            // Two-pass walk: FIRST find the key-value structural ':' by scanning for the
            // colon that terminates the key. List item markers (leading "- ") and leading
            // whitespace skipped. Then search only the value (after that colon), so keys
            // are never flagged.
            int i = 0;
            while (i < line.Length && (line[i] == ' ' || line[i] == '\t')) i++;
            // Strip leading "- " list-item marker, if any. Allow one or more spaces.
            if (i + 1 < line.Length && line[i] == '-' &&
                (line[i + 1] == ' ' || line[i + 1] == '\t'))
            {
                // Only one marker is stripped, so "- - key: v" starts the colon search at the
                // second '-'; the marker needs a following space or tab, so "-key: v" is read as a
                // key starting with '-'.
                i += 2;
                while (i < line.Length && (line[i] == ' ' || line[i] == '\t')) i++;
            }

            // Find the structural key-terminating colon. YAML mapping separator is ": "
            // (colon followed by space or EOL), so search for the first ':' that
            // satisfies that rule starting from the current position. If the line has
            // no such colon it's not a key-value pair — likely a block scalar
            // continuation line or a plain-scalar sequence item. In those cases we
            // return without scanning.
            int firstColon = -1;
            for (int j = i; j < line.Length; j++)
            {
                char c = line[j];
                if (c == ':')
                {
                    // A colon at end of line also counts, so "key:" is taken as a key whose value
                    // starts on a later line, and the empty-value check below then returns false.
                    if (j + 1 == line.Length || line[j + 1] == ' ' || line[j + 1] == '\t')
                    {
                        firstColon = j;
                        break;
                    }
                    // colon not followed by space = part of a URL or similar; keep looking
                }
                // A '#' at the start or after whitespace begins a comment: nothing to scan.
                if (c == '#') { if (j == i || line[j - 1] == ' ' || line[j - 1] == '\t') return false; }
            }

            // No qualifying colon, or a comment reached first, means plain items such as "- item"
            // and block continuation text are never scanned.
            if (firstColon < 0) return false;

            // Value scan starts at (firstColon + 1), after skipping post-colon
            // whitespace.
            int valueStart = firstColon + 1;
            // x ends on the first non-blank value character and becomes the reported column, so
            // the column marks where the value starts rather than the offending character.
            int x             = valueStart;
            while (x < line.Length && (line[x] == ' ' || line[x] == '\t')) x++;
            // Covers both "key:" and a key followed only by trailing blanks.
            if (x >= line.Length) return false;            // no value on this line

            // The inline value is everything from the first non-whitespace character
            // after the colon. If it starts with a quote character, the scalar is
            // quoted and the hazard rules no longer apply.
            string rest        = line.Substring(x);

            // ── Single / double quoted scalar — YAML handles the spec correctly ──────────

            if (rest.StartsWith("\"")) return false; // double-quoted value
            if (rest.StartsWith("'"))  return false; // single-quoted value
            // Only a bare '|' or '>' matches exactly; headers such as "|-" or ">2" go on to the
            // checks below.
            if (rest == "|" || rest == ">") return false; // block scalar indicator
            // Only the first character is tested, so "a*b" passes while "*ref" is reported, with
            // the column pointing at the '*'.
            if (ReservedIndicators.Contains(rest[0]))
            {
                // Unquoted reserved indicator at the very start of the value.
                issues.Add(new TemplateStructureIssue(
                    Code:        "unquoted_special_char_value",
                    Severity:    TemplateStructureSeverity.Error,
                    Line:        lineNo,
                    Column:      x + 1,                   // 1-based
                    Message:     "Unquoted scalar starts with a YAML reserved indicator " +
                                 "(*, &, !, %, @, `).",
                    Fix:         "Wrap the value in double quotes, e.g. NOTES: \"*see-docs\".",
                    SourceLine:  line,
                    TemplatePath: templatePath));

                // Returning here gives a value at most one issue: a value starting with an
                // indicator is not also checked for placeholder hazards.
                return true;
            }

            // ── YAML-structural scan inside the inline value portion ────────────────────
            //
            // Walk the inline value, tracking '{{' ... '}}' placeholder regions. A '.'
            // or ':' encountered outside a placeholder, after a placeholder has been
            // seen, is a structural violation.
            // Implemented as a manual character scan rather than a regex because the
            // placeholder grammar (double-curly-brace delimiters) needs open/close
            // state tracking.

            bool inPlaceholder = false;
            // sawPlaceholder stays true once the first "{{" opens, so any later '.' or ':' outside
            // a placeholder is flagged, e.g. the '.' in "{{subdomain}}.{{baseDomain}}".
            bool sawPlaceholder = false;
            for (int j = 0; j < rest.Length; j++)
            {
                char c = rest[j];

                // Detect balanced placeholder open/close pairs.
                if (inPlaceholder)
                {
                    // Only "}}" closes, so a single '}' stays inside the placeholder; an unclosed
                    // "{{" keeps inPlaceholder true to the end, and the rest of the value is never
                    // flagged.
                    if (c == '}' && j + 1 < rest.Length && rest[j + 1] == '}')
                    {
                        inPlaceholder = false;
                        j++; // skip the second '}'
                    }
                    continue; // all chars inside the placeholder are safe
                }

                // A lone '{' is ordinary text; only the pair opens a placeholder.
                if (c == '{' && j + 1 < rest.Length && rest[j + 1] == '{')
                {
                    inPlaceholder = true;
                    sawPlaceholder = true;
                    j++; // skip the second '{'
                    continue;
                }

                // Outside any placeholder: look for structural '.' or ':'.
                if ((c == '.' || c == ':') && sawPlaceholder)
                {
                    // The fix hint shows a hostname example for '.' and a URL example for ':',
                    // matching the character that raised the issue.
                    string example = c == '.'
                        ? "\"{{subdomain}}.{{baseDomain}}\""
                        : "\"https://{{subdomain}}.{{baseDomain}}/signin-oidc\"";
                    // Inside the interpolated message below, "{{{{...}}}}" renders as "{{...}}"
                    // because braces are escaped by doubling.
                    issues.Add(new TemplateStructureIssue(
                        Code:        "unquoted_dotted_value",
                        Severity:    TemplateStructureSeverity.Error,
                        Line:        lineNo,
                        Column:      x + 1,                   // 1-based
                        Message:     $"Unquoted scalar mixes a {{{{...}}}} placeholder with the YAML structural character '{c}'.",
                        Fix:         "Wrap the value in double quotes: " + example +
                                     "  (see docs/archive/APP_PACKAGE_CONTRACT.md §0.2.1, legacy template format).",
                        SourceLine:  line,
                        TemplatePath: templatePath));

                    // Stops at the first structural character, so a value containing several still
                    // gets a single issue.
                    return true;
                }
            }

            // Reached for plain values, for values whose placeholders are followed by no '.' or
            // ':', and for values with an unclosed placeholder.
            return false;
        }

        // ─── Private helpers ─────────────────────────────────────────────────────────

        private static readonly Regex LeadingTab = new Regex(
            @"^(?<lead>[ \t]*)\t",
            RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// Tested only against the first character of an unquoted value; these are the characters
        /// the reserved-indicator message lists.
        /// </summary>
        private static readonly char[] ReservedIndicators = { '*', '&', '!', '%', '@', '`' };

        /// <summary>Returns the 1-based line number for <paramref name="charIndex"/> (an index into <paramref name="text"/>).</summary>
        private static int LineNumber(string text, int charIndex)
        {
            int line = 1;
            for (int i = 0; i < charIndex && i < text.Length; i++)
                if (text[i] == '\n') line++;
            return line;
        }

        /// <summary>Index (into <paramref name="text"/>) of the start of the line containing <paramref name="charIndex"/>.</summary>
        private static int LineStart(string text, int charIndex)
        {
            // Walks back to the character after the nearest preceding '\n', or to 0 on the first
            // line; in "a\nbc", index 3 gives 2.
            int idx = charIndex;
            while (idx > 0 && text[idx - 1] != '\n') idx--;
            return idx;
        }

        /// <summary>
        /// Cheap single-line snapshot for the issue's SourceLine field. Truncated to 200
        /// chars to keep log output skimmable while still showing
        /// enough context to localize the bug.
        /// </summary>
        private static string LineText(string text, int lineNo)
        {
            // Splits the same normalised text as Validate, so lineNo agrees with LineNumber's
            // count.
            string[] all = text.Split('\n');
            if (lineNo < 1 || lineNo > all.Length) return "";
            string l = all[lineNo - 1];
            // Lines over 200 characters are cut to their first 200 plus "...", so a tab-issue
            // snapshot can reach 203 characters, while value issues store the full line.
            return l.Length > 200 ? l.Substring(0, 200) + "..." : l;
        }

        // ─── Diagnostic codes ────────────────────────────────────────────────────────

        public static class Codes
        {
            /// <summary>
            /// Unquoted value mixing a placeholder with '.' or ':'
            /// (e.g. NOTES: architecture.{{baseDomain}}).
            /// </summary>
            public const string UnquotedDottedValue = "unquoted_dotted_value";

            /// <summary>
            /// Unquoted value that starts with a YAML reserved indicator
            /// (e.g. NOTES: *see-docs).
            /// </summary>
            public const string UnquotedSpecialCharValue = "unquoted_special_char_value";

            /// <summary>
            /// The indentation run of a line contains a tab character — YAML forbids
            /// tabs as indentation.
            /// </summary>
            public const string TabInIndentation = "tab_in_indentation";

            /// <summary>
            /// Reserved — not emitted by Validate.
            /// </summary>
            public const string YamlStructural = "yaml_structural";
        }
    }

    // ─── Public types ─────────────────────────────────────────────────────────────

    /// <summary>A single structural issue detected in a template.</summary>
    public sealed record TemplateStructureIssue(
        string Code,                 // e.g. "unquoted_dotted_value"
        TemplateStructureSeverity Severity,
        int Line,                    // 1-based line number in the template
        int Column,                  // 1-based column of the offending value within the line
        string Message,              // human-readable explanation
        string Fix,                  // actionable correction
        string SourceLine,           // snapshot of the offending line (for caret display)
        string TemplatePath)       // filename for error messages
    {
        /// <summary>
        /// Human-readable summary: severity, code, line/column and message, followed by
        /// the fix, the template path (when known) and the offending source line.
        /// </summary>
        public override string ToString() =>
            $"[{Severity.ToString().ToUpperInvariant()}] {Code} at L{Line}:C{Column}: {Message}\n" +
            $"  Fix: {Fix}\n" +
            (TemplatePath != null ? $"  In: {TemplatePath}\n" : "") +
            $"  >> {SourceLine}";
    }
}
