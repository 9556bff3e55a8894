public enum EGunLevelTypes
{
    ELT_Level1,
    ELT_Level2,
    ELT_Level3,
    ELT_Level4
}
