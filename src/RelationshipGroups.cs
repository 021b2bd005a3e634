/*
 * Exposes fixed relationship-group hashes as named properties. GangDataStatic passes them to its
 * Gang entries.
 */
using GTA;

public static class RelationshipGroups
{
    /// <summary>
    /// Each read converts the hex literal into a new RelationshipGroup through implicit conversion.
    /// </summary>
    public static RelationshipGroup AmbientGangMexican =>      0x11A9A7E3;
    public static RelationshipGroup AmbientGangBallas =>       0xC26D562A;
    public static RelationshipGroup AmbientGangFamily =>       0x45897C40;
    public static RelationshipGroup AmbientGangLost =>         0x90C7DA60;
    public static RelationshipGroup AmbientGangMarabunte =>    0x7972FFBD;
    public static RelationshipGroup AmbientGangSalva =>        0x936E7EFB;
    public static RelationshipGroup AmbientGangTriad =>        0x6A3B9F86;
    public static RelationshipGroup AmbientGangKkangpae =>     0x8DC30DC3;
    public static RelationshipGroup AmbientGangMadrazo =>      0x11DE95FC;
    public static RelationshipGroup AmbientGangArmenian =>     0x4325F88A;
    public static RelationshipGroup AmbientGangHillbilly =>    0xB3598E9C;
    public static RelationshipGroup HatesPlayer =>             0x84DCFAAD;
    public static RelationshipGroup NoRelationship =>          0xFADE4843;
    public static RelationshipGroup COP =>                     0xA49E591C;
    /// <summary>
    /// The hash used by the Default entry in GangDataStatic.Gangs.
    /// </summary>
    public static RelationshipGroup Default =>                 0x00000000;
}
