using System.Collections.Generic;
using Jotunn.Managers;
using ChurchGlass.Core;

namespace ChurchGlass
{
    /// <summary>
    /// Registers the English and German texts and resolves tokens at run time.
    /// </summary>
    public static class Lang
    {
        // Token, English, German.
        static readonly (string Token, string En, string De)[] Texts =
        {
            // Categories and sizes
            ("jotunn_cat_churchglass", "Church glass", "Kirchenglas"),
            ("jotunn_cat_churchglasspictures", "Glass pictures", "Glasbilder"),
            ("sg_size_100", "1 m", "1 m"),
            ("sg_size_50", "50 cm", "50 cm"),
            ("sg_size_25", "25 cm", "25 cm"),

            // Shapes and their descriptions.
            ("sg_shape_square", "Square", "Quadrat"),
            ("sg_shape_square_desc", "A square pane in its lead. Choose the glass colour while placing; it costs glass of that colour.",
                "Eine quadratische Scheibe in ihrer Bleifassung. Die Glasfarbe wählst du beim Setzen; sie kostet Glas dieser Farbe."),
            ("sg_shape_strip", "Strip", "Streifen"),
            ("sg_shape_strip_desc", "Half a square, long and narrow. Turn it a quarter for an upright strip.",
                "Ein halbes Quadrat, lang und schmal. Eine Vierteldrehung macht einen stehenden Streifen daraus."),
            ("sg_shape_lath", "Border", "Leiste"),
            ("sg_shape_lath_desc", "A quarter of a square: for borders and bands around a picture.",
                "Ein Viertel Quadrat: für Ränder und Bänder um ein Bild."),
            ("sg_shape_triangle", "Triangle", "Dreieck"),
            ("sg_shape_triangle_desc", "Half a square, cut corner to corner. Two of them, one turned half round, fill the square.",
                "Ein halbes Quadrat, von Ecke zu Ecke geteilt. Zwei davon, eines halb gedreht, füllen das Quadrat."),
            ("sg_shape_gable", "Gable", "Spitze"),
            ("sg_shape_gable_desc", "A tall triangle on the full width. The two wedges fill its square.",
                "Ein hohes Dreieck über die volle Breite. Die beiden Keile füllen sein Quadrat."),
            ("sg_shape_lowgable", "Low gable", "Flache Spitze"),
            ("sg_shape_lowgable_desc", "A low triangle, half as high as wide. Two small triangles fill its strip.",
                "Ein flaches Dreieck, halb so hoch wie breit. Zwei kleine Dreiecke füllen seinen Streifen."),
            ("sg_shape_wedge", "Wedge", "Keil"),
            ("sg_shape_wedge_desc", "What a gable leaves of its square on one side. Turn it round (mouse wheel) for the other side.",
                "Was eine Spitze auf einer Seite von ihrem Quadrat übrig lässt. Umgedreht (Mausrad) passt er auf die andere Seite."),
            ("sg_shape_diamond", "Diamond", "Raute"),
            ("sg_shape_diamond_desc", "A square on its tip. Four small triangles fill its corners.",
                "Ein Quadrat auf der Spitze. Vier kleine Dreiecke füllen seine Ecken."),
            ("sg_shape_circle", "Circle", "Kreis"),
            ("sg_shape_circle_desc", "A round pane. Four spandrels of the next smaller size fill its corners.",
                "Eine runde Scheibe. Vier Zwickel der nächstkleineren Größe füllen ihre Ecken."),
            ("sg_shape_halfcircle", "Half circle", "Halbkreis"),
            ("sg_shape_halfcircle_desc", "Half a round pane, for the tops of arched lights.",
                "Eine halbe runde Scheibe, für die Bögen von Rundfenstern."),
            ("sg_shape_quarter", "Quarter circle", "Viertelkreis"),
            ("sg_shape_quarter_desc", "A quarter disc. With a spandrel of the same size it fills a square.",
                "Eine Viertelscheibe. Mit einem gleich großen Zwickel füllt sie ein Quadrat."),
            ("sg_shape_spandrel", "Spandrel", "Zwickel"),
            ("sg_shape_spandrel_desc", "The corner a round pane leaves free.",
                "Die Ecke, die eine runde Scheibe frei lässt."),
            ("sg_shape_roundarch", "Round arch", "Rundbogen"),
            ("sg_shape_roundarch_desc", "A square with a round top, the head of a round-arched light.",
                "Ein Quadrat mit rundem Abschluss, der Kopf eines Rundbogenfensters."),
            ("sg_shape_lancet", "Pointed arch", "Spitzbogen"),
            ("sg_shape_lancet_desc", "The pointed head of a gothic light, as high as wide. Two arch spandrels fill its square.",
                "Der spitze Kopf eines gotischen Fensters, so hoch wie breit. Zwei Bogenzwickel füllen sein Quadrat."),
            ("sg_shape_archspandrel", "Arch spandrel", "Bogenzwickel"),
            ("sg_shape_archspandrel_desc", "What a pointed arch leaves of its square on one side. Turn it round for the other side.",
                "Was ein Spitzbogen auf einer Seite von seinem Quadrat übrig lässt. Umgedreht passt er auf die andere Seite."),

            // The dropped glass stack.
            ("sg_glass_desc", "Coloured glass, melted from crystal with a dye and cast thin. Cut into panes with the hammer.",
                "Farbiges Glas, aus Kristall mit einem Farbstoff geschmolzen und dünn gegossen. Mit dem Hammer zu Scheiben geschnitten."),

            // Messages and the hammer hints.
            ("sg_msg_samecolor", "This pane already has that colour.", "Diese Scheibe hat schon diese Farbe."),
            ("sg_msg_noglass", "You need {0}.", "Dir fehlt {0}."),
            ("sg_msg_recolored", "New glass: {0}", "Neues Glas: {0}"),
            ("sg_hud_turned", "turned {0}°", "gedreht {0}°"),
            ("sg_hud_tilted", "tilted {0}°", "geneigt {0}°"),
            ("sg_hud_key_wheel", "Alt + wheel", "Alt + Mausrad"),
            ("sg_hud_keys", "[{0}] colour   [{1}] turn   [{2}] tilt   [{3}] recolour   [Shift] back",
                "[{0}] Farbe   [{1}] drehen   [{2}] neigen   [{3}] umfärben   [Umschalt] zurück")
        };

        public static void Register()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            var english = new Dictionary<string, string>();
            var german = new Dictionary<string, string>();
            // Later entries overwrite earlier ones with the same token, so the colour and picture
            // names added below take precedence over this table.
            foreach ((string token, string en, string de) in Texts) { english[token] = en; german[token] = de; }
            foreach (GlassColor c in Palette.All)
            {
                english["sg_color_" + c.Key] = c.En; german["sg_color_" + c.Key] = c.De;
                // The item name token is the prefab name itself; ItemConfig.Name prefixes it with
                // "$" to match.
                english[c.ItemPrefab] = c.EnItem; german[c.ItemPrefab] = c.DeItem;
            }
            foreach (PictureSpec p in PictureSpec.All)
            {
                english[p.Prefab] = p.En; german[p.Prefab] = p.De;
                // Picture descriptions use the prefab name with "_desc" appended as their token.
                english[p.Prefab + "_desc"] = p.DescEn; german[p.Prefab + "_desc"] = p.DescDe;
            }
            loc.AddTranslation("English", english);
            loc.AddTranslation("German", german);
        }

        // Localises "$token" and fills in its arguments.
        public static string T(string token, params object[] args)
        {
            // Before the game's localisation exists the bare token is returned unchanged, without
            // "$".
            string text = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            if (args == null || args.Length == 0) return text;
            // A translation with mismatched placeholders falls back to the unformatted text
            // instead of throwing.
            try { return string.Format(text, args); } catch (System.FormatException) { return text; }
        }

        /// <summary>
        /// Unlike T, the caller passes the token with its "$" already in place, so whole strings
        /// containing several tokens can be localised.
        /// </summary>
        public static string L(string token)
        {
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }
    }
}
