/*
 * Constants for the shared app file group: its name, numeric id and directory mode.
 */
namespace MelneVex.Platform.Services.Services;

public static class MelneVexFsGroup
{
    public const string Name = "melnevex-apps";
    public const int Id = 2000;
    public const string DirMode = "2770";
}
