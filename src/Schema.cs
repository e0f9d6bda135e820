/// <summary>
/// Fixed constants for one build of a module, pinned by a 64-hex-character hash: three long
/// addresses, a 992-byte record size, int field offsets and two name tables. Every int offset is
/// below Size, and the two attribute arrays pair up by index.
/// </summary>
internal static class Schema {
    public const string ModuleSha =
        "bc940e472418fc5c214208d7cf30fecf600f689b6f9d71c11ba19a2df0fe057f";

    // FM 27 Steam build 26227640. Refresh these for an FM update.
    public const long Players = 0x57037D0;
    public const long GameDate = 0x56AD378;
    public const long CoachVtable = 0x4F75A08;
    /// <summary>
    /// 992 is 0x3E0, so the largest offset shown, Dob at 0x310, falls inside it.
    /// </summary>
    public const int Size = 992;
    public const int Person = 0x288;
    public const int CoachShift = 0x0F8;
    public const int Uid = 0x294;
    public const int Name = 0x2C8;
    public const int First = 0x2D8;
    public const int Last = 0x2E0;
    public const int Common = 0x2E8;
    public const int Dob = 0x310;
    public const int Team = 0x130;
    public const int TeamClub = 0x030;
    public const int ClubName = 0x0C0;
    public const int CA = 0x264;
    /// <summary>
    /// PA sits two bytes after CA.
    /// </summary>
    public const int PA = 0x266;
    public const int Positions = 0x150;
    public const int Left = 0x177;
    public const int Right = 0x178;

    /// <summary>
    /// Fifteen position labels.
    /// </summary>
    public static readonly string[] PositionNames =
        {"GK","SW","DL","DC","DR","DM","ML","MC","MR","AML","AMC","AMR","ST","WBL","WBR"};
    public static readonly string[] AttrNames = {
        "Crossing","Dribbling","Finishing","Heading","Long Shots","Marking",
        "Passing","Tackling","Technique","First Touch","Anticipation","Composure",
        "Concentration","Decisions","Off the Ball","Positioning","Teamwork",
        "Vision","Work Rate","Acceleration","Agility","Balance","Jumping Reach",
        "Natural Fitness","Pace","Stamina","Strength"
    };
    /// <summary>
    /// Same length as AttrNames (27) and paired by index, so "Crossing" maps to 0x15F and
    /// "Strength" to 0x183. The offsets are not sorted, so add, remove or reorder entries in both
    /// lists together.
    /// </summary>
    public static readonly int[] AttrOffsets = {
        0x15F,0x160,0x161,0x162,0x163,0x164,0x166,0x168,0x176,0x175,0x170,0x193,0x194,
        0x171,0x165,0x173,0x17B,0x169,0x17C,0x181,0x18D,0x189,0x186,0x191,0x185,0x184,0x183
    };
}
