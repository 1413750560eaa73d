/*
 * Paints a decorative animated panel: a dark gradient, two guide ellipses, up to sixteen embedded
 * rack thumbnails orbiting a slowly drifting centre, plugin previews bouncing across the panel,
 * and a framed spotlight card in the middle that steps through the previews. The constructor
 * builds every sprite once at reduced opacity. The timer only requests repaints, once a full
 * interval has passed since the last frame was painted, and each paint derives all positions from
 * the stopwatch, so stopping the clock freezes the scene exactly where it is. Spotlight cards are
 * cached per index and rebuilt whenever the control's size changes the card size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

internal sealed class CatalogMotion : Control {
    // How long each plugin holds before the next one moves in. Long enough
    // to read the icon; short enough that something new arrives often.
    private const double SpotlightInterval = 1.5d;
    // The exit fade stays inside the hold above, so the card arriving under
    // it already holds its opacity: no blank frame, no black-over-black flash.
    private const double SpotlightFade = 0.3d;
    /// <summary>
    /// One entry per catalogue product that has a preview, excluding DAWs, sound libraries and ID
    /// Rack-101.
    /// </summary>
    private readonly List<Floater> floaters = new List<Floater>();
    /// <summary>
    /// Order decides placement: the first ten go on the outer ring and the rest on the inner ring.
    /// </summary>
    private readonly List<Image> modules = new List<Image>();
    /// <summary>
    /// The hero, when its preview exists, is index 0; the rest follow in catalogue order.
    /// </summary>
    private readonly List<Image> spotlight = new List<Image>();
    /// <summary>
    /// Keyed by spotlight index; every entry is drawn at the current spotlightCardSize.
    /// </summary>
    private readonly Dictionary<int, Bitmap> spotlightCards = new Dictionary<int, Bitmap>();
    /// <summary>
    /// Ticks only invalidate, and motion comes from the clock, so late or dropped ticks never slow
    /// the animation.
    /// </summary>
    private readonly Timer timer = new Timer { Interval = 8 };
    private readonly Stopwatch clock = new Stopwatch();
    /// <summary>
    /// The clock's seconds when the last frame finished painting. A tick within one interval of it
    /// asks for no frame, so where a paint is slower than the timer (libgdiplus under Mono) the
    /// message loop still gets a pass that serves other controls' and windows' paints.
    /// </summary>
    private double painted;
    private readonly ImageAttributes fadeAttributes = new ImageAttributes();
    /// <summary>
    /// Reused scratch frame for cross-fades, always the same size as the cached cards.
    /// </summary>
    private Bitmap spotlightTransition;
    /// <summary>
    /// Starts at 0, which no real card size equals, so the first paint always sets it.
    /// </summary>
    private int spotlightCardSize;

    public CatalogMotion(Func<string, Image> preview) {
        // UserPaint lets us fully control drawing; DoubleBuffer avoids flicker.
        SetStyle(ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false; // purely decorative: keyboard focus skips it
        AccessibleRole = AccessibleRole.Graphic;
        AccessibleName = "Animated VST gallery";
        // The hero is requested first so that it leads the spotlight; the loop below skips it so
        // it does not appear twice.
        Image hero = preview("ID Rack-101");
        if (hero != null) spotlight.Add(hero);
        fadeAttributes.SetWrapMode(WrapMode.TileFlipXY);

        // Fixed seed: the gallery looks the same every launch.
        Random rng = new Random(54);
        // Each accepted product adds both a spotlight entry and a floater, so spotlight.Count
        // equals floaters.Count plus one when the hero exists.
        foreach (Product p in Catalog.Products) {
            if (p.Daw || p.SoundLibrary || p.Name == "ID Rack-101") continue;
            Image image = preview(p.Name);
            if (image == null) continue;
            spotlight.Add(image);
            // X and Y are starting phases in 0..1. Size is 15–25% of the panel width. Vx has
            // magnitude 0.055–0.175 phase per second and Vy 0.045–0.145, each with a random sign.
            floaters.Add(new Floater {
                Image = CreateSprite(image, 0.70f),
                X = rng.NextDouble(),
                Y = rng.NextDouble(),
                Size = (float)(0.15d + rng.NextDouble() * 0.10d),
                Vx = (0.055d + rng.NextDouble() * 0.12d) * (rng.Next(2) == 0 ? -1d : 1d),
                Vy = (0.045d + rng.NextDouble() * 0.10d) * (rng.Next(2) == 0 ? -1d : 1d)
            });
        }
        // A missing resource is skipped, so fewer than sixteen modules can load, and then fewer
        // than six end up on the inner ring.
        for (int i = 1; i <= 16; i++) {
            string resource = "rack-thumb." + i + ".png";
            using (System.IO.Stream stream = System.Reflection.Assembly
                .GetExecutingAssembly().GetManifestResourceStream(resource))
            if (stream != null)
            using (Image source = Image.FromStream(stream))
                modules.Add(CreateSprite(source, 0.44f));
        }
        // The timer starts disabled; nothing moves until Animate(true) is called.
        timer.Tick += delegate(object sender, EventArgs arguments) {
            if (clock.Elapsed.TotalSeconds - painted >= timer.Interval / 1000d) Invalidate();
        };
    }

    public void Animate(bool enabled) {
        timer.Enabled = enabled;
        // Stopwatch.Stop keeps the elapsed time, so resuming continues from the frozen frame
        // instead of restarting.
        if (enabled) clock.Start(); else clock.Stop();
        Invalidate();
    }

    private static Bitmap CreateSprite(Image image, float opacity) {
        // Fits the image into a 448-pixel box centred at 224, so the rectangle starts at 0 along
        // its longer side. For example, 800×400 scales by 0.56 to 448×224.
        RectangleF destination = Fit(image, 224f, 224f, 448f, 448f);
        Bitmap sprite = new Bitmap((int)Math.Ceiling(destination.Width), (int)Math.Ceiling(destination.Height), PixelFormat.Format32bppPArgb);
        using (Graphics graphics = Graphics.FromImage(sprite))
        using (ImageAttributes attributes = new ImageAttributes()) {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Matrix33 scales alpha, baking the given opacity into the sprite so paints never need
            // attributes.
            attributes.SetColorMatrix(new ColorMatrix {
                Matrix33 = opacity
            });
            // TileFlipXY makes the bicubic filter sample mirrored edge pixels instead of
            // transparency, so sprite edges do not get a faint fringe.
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            graphics.DrawImage(image, new Rectangle(0, 0, sprite.Width, sprite.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
        }
        return sprite;
    }

    // Triangle wave with a little easing at the edges, so a floater pauses
    // softly at a boundary instead of snapping into the opposite direction.
    private static double Reflect(double phase) {
        // C# % keeps the sign of negative phases; adding 2 folds them into [0,2). For example,
        // -0.3 becomes 1.7, which yields 0.3.
        phase = ((phase % 2d) + 2d) % 2d;
        double value = phase <= 1d ? phase : 2d - phase;
        double distance = Math.Min(value, 1d - value);
        if (distance >= 0.045d) return value;
        // Within 0.045 of an edge, 0.045·b²·(2−b) meets the straight line at b = 1 and flattens at
        // the wall. For example, distance 0.0225 gives b = 0.5 and 0.016875.
        double blend = distance / 0.045d;
        double rounded = 0.045d * blend * blend * (2d - blend);
        return value < 0.5d ? rounded : 1d - rounded;
    }

    private static RectangleF Fit(Image image, float x, float y, float width, float height) {
        // Preserves the aspect ratio and treats (x, y) as the centre, not the corner; each side is
        // clamped to at least 1 pixel.
        float scale = Math.Min(width / image.Width, height / image.Height);
        float fittedWidth = Math.Max(1f, image.Width * scale);
        float fittedHeight = Math.Max(1f, image.Height * scale);
        return new RectangleF(x - fittedWidth * 0.5f, y - fittedHeight * 0.5f, fittedWidth, fittedHeight);
    }

    protected override void OnPaint(PaintEventArgs e) {
        // Skips tiny sizes, where the layout arithmetic would produce degenerate rectangles.
        if (Width < 2 || Height < 2) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        using (LinearGradientBrush background = new LinearGradientBrush(ClientRectangle, Color.FromArgb(12, 36, 46), Color.FromArgb(5, 16, 24), 45f))
            g.FillRectangle(background, ClientRectangle);

        double seconds = clock.Elapsed.TotalSeconds;
        float compact = Math.Min(Width, Height);
        // The wobble amplitude is the smaller of 5.5% of the side and half the side minus
        // 0.43·compact. On a 400×400 panel that is min(22, 28) = 22 pixels.
        float orbitX = Width * 0.5f + (float)(Math.Sin(seconds * 0.82d) * Math.Min(Width * 0.055d, Width * 0.5d - compact * 0.43d));
        float orbitY = Height * 0.5f + (float)(Math.Sin(seconds * 1.02d) * Math.Min(Height * 0.055d, Height * 0.5d - compact * 0.43d));
        using (Pen guide = new Pen(Color.FromArgb(42, Style.Teal), 0.85f)) {
            // These radii match the outer (0.39, 0.38) and inner (0.26, 0.25) module orbits.
            g.DrawEllipse(guide, orbitX - compact * 0.39f, orbitY - compact * 0.38f, compact * 0.78f, compact * 0.76f);
            g.DrawEllipse(guide, orbitX - compact * 0.26f, orbitY - compact * 0.25f, compact * 0.52f, compact * 0.50f);
        }

        using (Pen moduleOutline = new Pen(Color.FromArgb(52, Style.Teal), 0.8f)) {
            for (int i = 0; i < modules.Count; i++) {
                bool outer = i < 10;
                int local = outer ? i : i - 10;
                // The outer ring spaces modules 36° apart, and the inner ring spaces them 60°
                // apart while counter-rotating. Adding i gives each module its own phase of
                // jitter.
                double angle = local * Math.PI * 2d / (outer ? 10d : 6d) + seconds * (outer ? 0.22d : -0.27d);
                float moduleX = (float)((outer ? 0.39d : 0.26d) * Math.Cos(angle) + 0.009d * Math.Sin(3d * seconds + i)) * compact;
                float moduleY = (float)((outer ? 0.38d : 0.25d) * Math.Sin(angle) + 0.012d * Math.Cos(2.4d * seconds + i)) * compact;
                RectangleF rectangle = Fit(modules[i], orbitX + moduleX, orbitY + moduleY, compact * (outer ? 0.18f : 0.16f), compact * 0.106f);
                g.DrawImage(modules[i], rectangle);
                g.DrawRectangle(moduleOutline, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
            }
        }

        foreach (Floater floater in floaters) {
            float width = Math.Max(1f, Width * floater.Size);
            // Height follows the sprite's aspect, capped at a quarter of the panel height; Fit
            // then narrows the width to keep the aspect.
            float height = Math.Max(1f, Math.Min(Height * 0.25f, width * floater.Image.Height / floater.Image.Width));
            RectangleF rectangle = Fit(floater.Image,
                (float)(width * 0.5d + Reflect(floater.X + seconds * floater.Vx) * (Width - width)),
                (float)(height * 0.5d + Reflect(floater.Y + seconds * floater.Vy) * (Height - height)),
                width, height);
            g.DrawImage(floater.Image, rectangle);
        }

        // Drawn last so the card covers both the rings and the floaters.
        DrawSpotlight(g, orbitX, orbitY, compact * 0.34f, seconds);
        painted = clock.Elapsed.TotalSeconds;
    }

    private int SpotlightIndex(double elapsed) {
        // For example, 4.0 s gives 4 / 1.5 = 2.67, truncated to 2, then taken modulo the count.
        // The caller returns earlier when the list is empty.
        return (int)(elapsed / SpotlightInterval) % spotlight.Count;
    }

    private void DrawSpotlight(Graphics g, float x, float y, float size, double elapsed) {
        if (spotlight.Count == 0) return;
        int current = SpotlightIndex(elapsed);
        double phase = elapsed % SpotlightInterval;
        int cardSize = Math.Max(12, (int)Math.Ceiling(size) + 10);
        // A change in card size makes every cached card and the transition frame the wrong size,
        // so they are discarded.
        if (cardSize != spotlightCardSize) {
            ClearSpotlightCards();
            spotlightCardSize = cardSize;
        }
        Bitmap card = SpotlightCard(current);
        // Blends only during the first 0.3 s of each hold after the first switch; before 1.5 s
        // there is no previous card. For example, at 3.15 s the current index is 2, linear is 0.5,
        // and incoming is 0.5.
        if (elapsed >= SpotlightInterval && phase < SpotlightFade) {
            if (spotlightTransition == null) {
                spotlightTransition = new Bitmap(cardSize, cardSize, PixelFormat.Format32bppPArgb);
            }
            float linear = (float)(phase / SpotlightFade);
            // Smoothstep keeps the exit glide from starting or landing abruptly.
            float incoming = linear * linear * (3f - 2f * linear);
            using (Graphics transition = Graphics.FromImage(spotlightTransition)) {
                transition.Clear(Color.Transparent);
                // Adding the count before subtracting 1 wraps index 0 to the last card.
                transition.DrawImageUnscaled(SpotlightCard((current + spotlight.Count - 1) % spotlight.Count), 0, 0);
                fadeAttributes.SetColorMatrix(new ColorMatrix {
                    Matrix33 = incoming
                });
                // The three-pixel backing band is identical on every card, so only the inset plate
                // is blended over the previous card.
                transition.DrawImage(card, new Rectangle(3, 3, cardSize - 6, cardSize - 6), 3, 3, cardSize - 6, cardSize - 6, GraphicsUnit.Pixel, fadeAttributes);
            }
            card = spotlightTransition;
        }
        float destinationSize = size + 10f;
        // The bitmap is ceil(size)+10 while the target is size+10, so it is scaled by under one
        // pixel.
        g.DrawImage(card, new RectangleF(x - destinationSize * 0.5f, y - destinationSize * 0.5f, destinationSize, destinationSize));
    }

    /// <summary>
    /// Builds cards lazily on first use and caches them until the size changes or the control is
    /// disposed.
    /// </summary>
    private Bitmap SpotlightCard(int index) {
        Bitmap cached;
        if (spotlightCards.TryGetValue(index, out cached)) return cached;

        int cardSize = spotlightCardSize;
        Image image = spotlight[index];
        cached = new Bitmap(cardSize, cardSize, PixelFormat.Format32bppPArgb);
        using (Graphics graphics = Graphics.FromImage(cached))
        using (SolidBrush backing = new SolidBrush(Color.FromArgb(220, 5, 18, 24)))
        using (SolidBrush plate = new SolidBrush(Color.FromArgb(5, 18, 24)))
        using (Pen border = new Pen(Color.FromArgb(155, Style.Teal))) {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Layout: a translucent outer band, an opaque plate inset by 3, the preview fitted
            // within cardSize−10, then a border at the plate's edge.
            graphics.FillRectangle(backing, 0, 0, cardSize, cardSize);
            graphics.FillRectangle(plate, 3, 3, cardSize - 6, cardSize - 6);
            graphics.DrawImage(image, Fit(image, cardSize * 0.5f, cardSize * 0.5f, cardSize - 10, cardSize - 10));
            // A one-pixel pen covers width+1 pixels, so cardSize−7 ends on the plate's last pixel.
            graphics.DrawRectangle(border, 3, 3, cardSize - 7, cardSize - 7);
        }
        spotlightCards.Add(index, cached);
        return cached;
    }

    private void ClearSpotlightCards() {
        // The transition frame shares the card size, so it is cleared along with the cards.
        foreach (Bitmap card in spotlightCards.Values) card.Dispose();
        spotlightCards.Clear();
        if (spotlightTransition != null) {
            spotlightTransition.Dispose();
            spotlightTransition = null;
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            // Releases the timer, attributes, cached cards and the sprites this control created.
            timer.Dispose();
            fadeAttributes.Dispose();
            ClearSpotlightCards();
            foreach (Floater floater in floaters) floater.Image.Dispose();
            foreach (Image module in modules) module.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// X and Y are phases fed to Reflect, Vx and Vy are phase change per second, and Size is a
    /// fraction of the panel width.
    /// </summary>
    private sealed class Floater {
        public Bitmap Image;
        public double X, Y, Vx, Vy;
        public float Size;
    }
}
