using Rhino;

namespace BravaVex.Sync;

/// <summary>
/// What others see of you, beside what your cursor says: your name and the
/// color of your camera. Kept with the plug-in between sessions, and next to
/// that a color the machine and the login give on their own, so a first run
/// needs nothing typed at all.
/// </summary>
internal static class UserProfile
{
    private static PersistentSettings Settings => BravaVexPlugIn.Instance.Settings;

    public static string Name
    {
        get
        {
            // A name that is blank or only spaces counts as unset, so the login-based default
            // shows instead.
            string stored = Settings.GetString("UserName", "").Trim();
            return stored.Length > 0 ? stored : DefaultName;
        }
        // Trimmed on the way in as well, so a stored name of spaces reads back as empty and falls
        // to the default.
        set => Settings.SetString("UserName", value.Trim());
    }

    public static System.Drawing.Color Color
    {
        // Until a color is picked once, nothing is stored and the hashed default is used on every
        // read.
        get => Settings.TryGetInteger("UserColor", out int argb)
            ? System.Drawing.Color.FromArgb(argb)
            : DefaultColor;
        set => Settings.SetInteger("UserColor", value.ToArgb());
    }

    /// <summary>
    /// The windows log-in, tidied up for a screen: its first letter is made a
    /// capital.
    /// </summary>
    private static string DefaultName
    {
        get
        {
            // An empty login is possible, and indexing its first character would throw, hence the
            // length test.
            string User = Environment.UserName;
            return User.Length > 0
                ? char.ToUpperInvariant(User[0]) + User[1..]
                : Environment.MachineName; // service accounts carry no login at all
        }
    }

    /// <summary>
    /// A color that is the same on every run and on every machine: these ten.
    /// Ten rather than the whole wheel, because the whole wheel hands out near-
    /// and-dark pairs, and telling apart a violet camera from an indigo one is
    /// not something anyone is asked to do in here.
    /// </summary>
    private static readonly System.Drawing.Color[] Palette =
    [
        System.Drawing.Color.FromArgb(230, 25, 75),   // red
        System.Drawing.Color.FromArgb(60, 180, 75),   // green
        System.Drawing.Color.FromArgb(67, 99, 216),   // blue
        System.Drawing.Color.FromArgb(245, 130, 49),  // orange
        System.Drawing.Color.FromArgb(145, 30, 180),  // purple
        System.Drawing.Color.FromArgb(66, 212, 244),  // cyan
        System.Drawing.Color.FromArgb(240, 50, 230),  // magenta
        System.Drawing.Color.FromArgb(70, 153, 144),  // teal
        System.Drawing.Color.FromArgb(154, 99, 36),   // brown
        System.Drawing.Color.FromArgb(128, 0, 0),     // maroon
    ];

    private static System.Drawing.Color DefaultColor
    {
        get
        {
            // Machine and login together, so two people at the same desk do not
            // land on the same camera either.
            const int Seed = 17;
            const int Multiplier = 31;
            // A 17-and-31 rolling hash over the characters; unchecked lets it wrap past
            // int.MaxValue instead of throwing.
            int Hash = Seed;
            string Identity = Environment.MachineName + "/" + Environment.UserName;
            foreach (char C in Identity)
                Hash = unchecked(Hash * Multiplier + C);
            // The sign bit is masked off first, so a wrapped negative hash still gives an index of
            // 0 to 9.
            return Palette[(Hash & int.MaxValue) % Palette.Length];
        }
    }
}
