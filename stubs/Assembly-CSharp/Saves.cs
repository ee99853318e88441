// Stand-in for the game (Assembly-CSharp): the save file and which act it is in.
namespace DiskCardGame
{
    // The act a save is playing. The board scenes set it; tests set it to pick an act.
    public enum SaveAct { Part1, Part2, Part3, Grimora, Magnificus }

    public class SaveFile
    {
        public SaveAct act;

        public bool IsPart1 => act == SaveAct.Part1;
        public bool IsPart2 => act == SaveAct.Part2;
        public bool IsPart3 => act == SaveAct.Part3;
        public bool IsGrimora => act == SaveAct.Grimora;
        public bool IsMagnificus => act == SaveAct.Magnificus;
    }

    public static class SaveManager
    {
        // The loaded save; null before one is loaded.
        public static SaveFile saveFile = new SaveFile();

        public static SaveFile SaveFile => saveFile;
    }
}
