/*
 * Registers the English and German texts with Jotunn's localization and formats localized tokens
 * at runtime. Register merges the fixed Texts table with tokens generated from the palette colours
 * and picture specs into one dictionary per language, then adds both under the game's language
 * names. T and L read through Localization.instance and return their input unlocalized while that
 * instance is missing.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using ChurchGlass.Core;

namespace ChurchGlass
{
    /// <summary>English and German texts; item and picture tokens are their prefab names.</summary>
    public static class Lang
    {
        /// <summary>
        /// Each row holds a token without its leading $, then its English and German text.
        /// Placeholders such as {0} must match the arguments callers pass to T; sg_hud_keys_pane,
        /// for example, takes four.
        /// </summary>
        private static readonly (string key, string en, string de)[] Texts =
        {
            ("jotunn_cat_churchglass", "Church glass", "Kirchenglas"),
            ("jotunn_cat_churchglasspictures", "Glass pictures", "Glasbilder"),

            ("sg_shape_square", "Square pane", "Quadratische Scheibe"),
            ("sg_shape_strip", "Strip", "Streifen"),
            ("sg_shape_lath", "Border", "Leiste"),
            ("sg_shape_triangle", "Triangle", "Dreieck"),
            ("sg_shape_gable", "Gable", "Spitze"),
            ("sg_shape_lowgable", "Low gable", "Flache Spitze"),
            ("sg_shape_wedge", "Wedge", "Keil"),
            ("sg_shape_diamond", "Diamond", "Raute"),
            ("sg_shape_circle", "Circle", "Kreis"),
            ("sg_shape_halfcircle", "Half circle", "Halbkreis"),
            ("sg_shape_quarter", "Quarter circle", "Viertelkreis"),
            ("sg_shape_spandrel", "Spandrel", "Zwickel"),
            ("sg_shape_roundarch", "Round arch", "Rundbogen"),
            ("sg_shape_lancet", "Pointed arch", "Spitzbogen"),
            ("sg_shape_archspandrel", "Arch spandrel", "Bogenzwickel"),
            ("sg_pane_desc", "A pane of this glass in its lead, set like any wall. [H] changes the size, [J] tilts it. Cut it to shape with the glass cutters; [K] gives the piece in view this colour.", "Eine Scheibe dieses Glases in ihrer Bleifassung, gesetzt wie eine Wand. [H] ändert die Größe, [J] neigt sie. Mit den Glasschneidern schneidest du sie zu; [K] gibt dem Stück im Blick diese Farbe."),

            ("sg_cutter_straight", "Glass cutter: straight edge", "Glasschneider: Lineal"),
            ("sg_cutter_straight_desc", "Scores a straight line across the window, through the point you aim at. The mouse wheel turns the edge: level, 1:2, 45°, 2:1, upright, and the angles of rose and hexagon.", "Ritzt eine gerade Linie durch das Fenster, durch den Punkt, auf den du zielst. Das Mausrad dreht das Lineal: waagerecht, 1:2, 45°, 2:1, senkrecht und die Winkel von Rose und Sechseck."),
            ("sg_cutter_compass", "Glass cutter: compass", "Glasschneider: Zirkel"),
            ("sg_cutter_compass_desc", "Scores a circle around the point you aim at. The mouse wheel sets the radius in eighths of a metre (with Ctrl in halves). Aim beside the glass for a centre outside it.", "Ritzt einen Kreis um den Punkt, auf den du zielst. Das Mausrad stellt den Halbmesser in Achtelmetern ein (mit Strg in halben Metern). Für einen Mittelpunkt neben dem Glas zielst du daneben."),
            ("sg_cutter_template", "Glass cutter: template", "Glasschneider: Schablone"),
            ("sg_cutter_template_desc", "Lays a template over the whole window and cuts it: round arch, pointed arch, round window, rose, border or cross. The mouse wheel picks the template.", "Legt eine Schablone über das ganze Fenster und schneidet sie: Rundbogen, Spitzbogen, Rundfenster, Rose, Rand oder Kreuz. Das Mausrad wählt die Schablone."),
            ("sg_template_roundarch", "Round arch", "Rundbogen"),
            ("sg_template_pointedarch", "Pointed arch", "Spitzbogen"),
            ("sg_template_oculus", "Round window", "Rundfenster"),
            ("sg_template_rose", "Rose", "Rose"),
            ("sg_template_border", "Border", "Rand"),
            ("sg_template_cross", "Cross", "Kreuz"),

            ("sg_glass_desc", "Coloured glass, melted from crystal with a dye and cast thin. Set it as panes with the hammer and cut them to shape there.", "Farbiges Glas, aus Kristall mit einem Farbstoff geschmolzen und dünn gegossen. Mit dem Hammer setzt du es als Scheiben und schneidest sie dort zu."),

            ("sg_msg_samecolor", "This piece already has that colour.", "Dieses Stück hat schon diese Farbe."),
            ("sg_msg_noglass", "You need {0}.", "Dir fehlt {0}."),
            ("sg_msg_recolored", "New glass: {0}", "Neues Glas: {0}"),
            ("sg_msg_nocut", "The cut runs through no glass.", "Der Schnitt läuft durch kein Glas."),
            ("sg_msg_cutfailed", "This cut does not come apart cleanly here.", "Dieser Schnitt geht hier nicht sauber auf."),
            ("sg_msg_toomany", "Too many pieces at once (at most {0}).", "Zu viele Stücke auf einmal (höchstens {0})."),
            ("sg_msg_cut", "Cut: {0} pieces from {1} panes", "Geschnitten: {0} Stücke aus {1} Scheiben"),

            ("sg_hud_upright", "upright", "aufrecht"),
            ("sg_hud_tilted", "tilted {0}°", "geneigt {0}°"),
            ("sg_hud_window", "whole window", "ganzes Fenster"),
            ("sg_hud_onepane", "this pane only", "nur diese Scheibe"),
            ("sg_hud_angle", "{0}°", "{0}°"),
            ("sg_hud_radius", "radius {0}", "Halbmesser {0}"),
            ("sg_hud_aim", "aim at glass", "auf Glas zielen"),
            ("sg_hud_nocut", "no cut here", "hier kein Schnitt"),
            ("sg_hud_result", "{0} pieces", "{0} Stücke"),
            ("sg_hud_key_angle", "angle", "Winkel"),
            ("sg_hud_key_radius", "radius", "Halbmesser"),
            ("sg_hud_key_template", "template", "Schablone"),
            ("sg_hud_keys_cutter", "[Wheel] {0}   [{1}] window / pane   [{2}] hold: no snapping   [Click] cut", "[Mausrad] {0}   [{1}] Fenster / Scheibe   [{2}] halten: ohne Einrasten   [Klick] schneiden"),
            ("sg_hud_keys_pane", "[{0}] size   [{1}] tilt   [{2}] snap point   [{3}] recolour piece in view", "[{0}] Größe   [{1}] neigen   [{2}] Einrastpunkt   [{3}] Stück im Blick umfärben"),
            ("sg_hud_snap", "snaps at: {0}", "rastet ein: {0}"),
            ("sg_hud_snap_auto", "nearest point", "nächster Punkt"),
            ("sg_hud_free", "free, no snapping", "frei, ohne Einrasten"),
            ("sg_snap_bl", "bottom left corner", "Ecke unten links"),
            ("sg_snap_br", "bottom right corner", "Ecke unten rechts"),
            ("sg_snap_tl", "top left corner", "Ecke oben links"),
            ("sg_snap_tr", "top right corner", "Ecke oben rechts"),
            ("sg_snap_b", "middle of the bottom", "Mitte unten"),
            ("sg_snap_t", "middle of the top", "Mitte oben"),
            ("sg_snap_l", "middle of the left side", "Mitte links"),
            ("sg_snap_r", "middle of the right side", "Mitte rechts"),
            ("sg_snap_corner", "corner", "Ecke"),
            ("sg_hud_keys_picture", "[{0}] tilt", "[{0}] neigen"),
        };

        /// <summary>
        /// Both dictionaries are built in full before being handed over, so the generated colour
        /// and picture tokens come after the table rows.
        /// </summary>
        public static void Register()
        {
            // One localization object receives both languages.
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            var en = new Dictionary<string, string>();
            var de = new Dictionary<string, string>();
            // Rows are written through the indexer, so a later row with the same key replaces an
            // earlier one, and a generated token equal to a table key replaces that row too.
            foreach (var t in Texts) { en[t.key] = t.en; de[t.key] = t.de; }

            // Each colour adds a sg_color_<Key> token for the colour's own name, plus a token for
            // its glass item.
            foreach (GlassColor color in Palette.All)
            {
                en["sg_color_" + color.Key] = color.En; de["sg_color_" + color.Key] = color.De;
                // The item token is the bare prefab name, which matches the "$" + ItemPrefab name
                // that Items gives each glass item.
                en[color.ItemPrefab] = color.EnItem; de[color.ItemPrefab] = color.DeItem;
            }
            // Each picture spec adds its name under its prefab name and its description under that
            // name plus _desc.
            foreach (PictureSpec s in PictureSpec.All)
            {
                en[s.Prefab] = s.En; de[s.Prefab] = s.De;
                en[s.Prefab + "_desc"] = s.DescEn; de[s.Prefab + "_desc"] = s.DescDe;
            }

            // The names are the game's language names.
            loc.AddTranslation("English", en);
            loc.AddTranslation("German", de);
        }

        /// <summary>A token with parameters, formatted if the text allows it.</summary>
        public static string T(string token, params object[] args)
        {
            // Localize receives the token with a $ added; without an instance the bare token comes
            // back, so callers then see the key rather than a text.
            string s = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            // Without arguments the text is returned as it is, so literal braces in it never reach
            // string.Format.
            if (args == null || args.Length == 0) return s;
            // Too few arguments for the placeholders, e.g. sg_hud_keys_pane with two, throws
            // FormatException and returns the localized text with its placeholders intact.
            // T("sg_msg_cut", 5, 2) gives "Cut: 5 pieces from 2 panes".
            try { return string.Format(s, args); }
            catch (FormatException) { return s; }
        }

        /// <summary>Localizes a text that already carries its tokens.</summary>
        public static string L(string token)
        {
            // Unlike T, no $ is added: the text must carry its own $ tokens, and it is returned
            // unchanged while there is no instance.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }
    }
}
