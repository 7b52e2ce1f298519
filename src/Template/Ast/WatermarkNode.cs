namespace NetReporter.Template.Ast
{
    /// <summary>
    /// Node für ein Wasserzeichen im PDF-Report.
    /// </summary>
    public sealed record WatermarkNode
    {
        /// <summary>
        /// Wasserzeichen-Text.
        /// </summary>
        public string? Text { get; init; }

        /// <summary>
        /// Pfad zur Bilddatei des Wasserzeichens.
        /// </summary>
        public string? Image { get; init; }

        /// <summary>
        /// Ausdruck, der bestimmt, ob das Wasserzeichen gerendert wird.
        /// </summary>
        public string? VisibleIf { get; init; }

        /// <summary>
        /// Schriftfarbe, z. B. "#40000000" (8-stellig mit Alpha).
        /// </summary>
        public string? Color { get; init; }

        /// <summary>
        /// Each of these stays null when unset; DefaultFontSize (72 pt) and DefaultRotateDeg (-30°)
        /// are the declared fallbacks for size and rotation.
        /// </summary>
        public string? Font { get; init; }
        public decimal? FontSize { get; init; }
        public bool? Bold { get; init; }
        public decimal? RotateDeg { get; init; }
        public decimal? WidthMm { get; init; }
        public decimal? HeightMm { get; init; }
        /// <summary>Horizontale Ausrichtung: "left", "center", "right".</summary>
        public string? Align { get; init; }
        /// <summary>Vertikale Ausrichtung: "top", "middle", "bottom".</summary>
        public string? AlignVertical { get; init; }
        public decimal? MarginMm { get; init; }
        /// <summary>Gültige Werte: "All" (Default) oder "First".</summary>
        public string? Pages { get; init; }
        /// <summary>true: hinter dem Inhalt, false: vor dem Inhalt (Default false).</summary>
        public bool? Behind { get; init; }

        /// <summary>
        /// Kurzform: gilt, wenn <see cref="Pages"/> = "First" gesetzt ist.
        /// </summary>
        public bool FirstPageOnly =>
            string.Equals(Pages?.Trim(), "First", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// JSONPath zur Wasserzeichen-Definition, Default <c>$.watermark</c>.
        /// </summary>
        public string? JsonPath { get; init; } = "$.watermark";

        /// <summary>
        /// Default-Schriftfarbe: grau/transparent. ARGB-Hex (#AARRGGBB).
        /// </summary>
        public const string DefaultColor = "#40000000";

        /// <summary>Default-Schriftgröße für Wasserzeichen-Texte in Punkt.</summary>
        public const decimal DefaultFontSize = 72m;

        /// <summary>Default-Rotation in Grad.</summary>
        public const decimal DefaultRotateDeg = -30m;

        /// <summary>
        /// Sets only Text. JsonPath keeps its initializer "$.watermark", and Pages stays null, so
        /// FirstPageOnly is false; a Pages value like " first " also makes it true, because it is
        /// trimmed and compared ignoring case.
        /// </summary>
        internal static WatermarkNode ForText(string text) => new() { Text = text };
    }
}
