namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// How the settle decides whether a renderer's material is still the captured one. A destroyed renderer, a
    /// renderer without a material, a missing capture and a genuine reassignment are reported as distinct states.
    /// </summary>
    public static class SentrySettleProof
    {
        public const string RendererGone = "renderer-gone";
        public const string RendererMaterialGone = "renderer-material-gone";
        public const string CapturedMaterialGone = "captured-material-gone";
        public const string Same = "same";

        /// <summary>
        /// <paramref name="rendererMaterialId"/> is 0 when the renderer's material cannot be read;
        /// <paramref name="capturedMaterialId"/> is 0 when there is no capture. <paramref name="rendererAlive"/> is
        /// false when the renderer object is destroyed.
        /// </summary>
        public static string Describe(bool rendererAlive, int rendererMaterialId, int capturedMaterialId)
        {
            // Checked in this order so each cause gets its own state. A dead renderer wins over an
            // unreadable material, which wins over a missing capture.
            if (!rendererAlive)
            {
                return RendererGone;
            }
            if (rendererMaterialId == 0)
            {
                return RendererMaterialGone;
            }
            if (capturedMaterialId == 0)
            {
                return CapturedMaterialGone;
            }
            // Example: captured 12 and renderer 34 give "reassigned(12->34)".
            return rendererMaterialId == capturedMaterialId ? Same : "reassigned(" + capturedMaterialId + "->" + rendererMaterialId + ")";
        }

        /// <summary>True only when the captured material is still the one the renderer draws.</summary>
        public static bool IsVisible(bool rendererAlive, int rendererMaterialId, int capturedMaterialId)
        {
            // The non-zero check keeps an unreadable material from matching a missing capture when
            // both are 0.
            return rendererAlive && rendererMaterialId != 0 && rendererMaterialId == capturedMaterialId;
        }
    }
}
