using UnityEngine;
using static SeldeTor.Scenes.SceneKit;

namespace SeldeTor.Scenes
{
    /// <summary>
    /// Builds the living room, level 1 (LevelSceneRouter.FirstScene), which opens on the main menu: a plain box room
    /// 4 × 4 m with the garland on the far wall (+z), the hero by the near wall and the cat between them.
    /// </summary>
    public sealed partial class LivingRoom : Level
    {
        public static readonly Vector3 PlayerSpawn = new Vector3(-1.2f, 0, -1.5f);
        public static readonly Vector3 CatSpawn = new Vector3(0.7f, 0, 0.9f);
        public static readonly Vector3 GarlandCenter = new Vector3(0, 1.3f, 1.92f);

        public static void Build() => new LivingRoom().Make();

        void Make()
        {
            Begin("Living room");
            Room(4, 4, new Vector3(0, 0.9f, -1.8f), 12);
            Session();
            Player(PlayerSpawn);
            Garland(GarlandCenter, new Vector3(0, 0, 1.55f));
            Cat(CatSpawn);
            Props();
            CatRig();
            BreakSequence();
            Zone("Garland zone", new Vector3(0, 0.25f, 1.55f), new Vector3(3.8f, 0.5f, 0.7f), "eventId", "garland", "areaName", "У гирлянды");
            Zone("Final threat", new Vector3(0, 1.2f, 0), new Vector3(4, 2.4f, 4), "eventId", "final_threat", "finalThreat", true, "maxRemaining", 60f);
            Hud();
            Menu();
            Presentation();
            Flow(1);
            Finish(300, true);
            End();
        }
    }
}
