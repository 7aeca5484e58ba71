/*
 * Plays a particle burst coloured by the objective of the level just finished, which is taken as
 * the level before the current unlockedLevel. Each objective string selects one of the
 * inspector-assigned materials, and that material is put on the particle renderer before it plays.
 */
using UnityEngine;

namespace GameMap
{
    public class AntagonistThrowParticles : MonoBehaviour
    {
        public ParticleSystem particles;

        public Material GAME_MODE_UBER_MATERIAL;
        public Material GAME_MODE_ICE_MATERIAL;
        public Material GAME_MODE_CRYSTAL_MATERIAL;
        public Material GAME_MODE_COTTON_MATERIAL;
        public Material GAME_MODE_CRATE_MATERIAL;
        public Material GAME_MODE_STEEL_MATERIAL;
        public Material GAME_MODE_NET_MATERIAL;
        public Material GAME_MODE_MINE_MATERIAL;
        public Material GAME_MODE_COLOR_MATERIAL;
        public Material GAME_MODE_BAT_MATERIAL;
        public Material GAME_MODE_LOLLON_MATERIAL;
        public Material GAME_MODE_GIFTBOX_MATERIAL;

        public void ThrowObjectives()
        {
            var appManager = ApplicationManager.instance;
            var data = appManager.dataLibrary;
            var userData = data.userData;
            var gameData = data.gameData;

            var completedLevelIndex = userData.unlockedLevel.GetValue();
            // With unlockedLevel 10, level 9 is read. If GetLevel returns null, no material is set
            // and nothing plays.
            var completeLevel = gameData.GetLevel(completedLevelIndex - 1);
            if (completeLevel != null)
            {
                Material gameModeMaterial = null;
    
                // Keys must match the level data exactly. "lolloon" maps to the LOLLON field and
                // "bats" to the BAT field. An objective not listed leaves gameModeMaterial null,
                // and that null is still assigned below before Play.
                switch (completeLevel.objective)
                {
                case "cotton": gameModeMaterial = GAME_MODE_COTTON_MATERIAL; break;
                case "crate": gameModeMaterial = GAME_MODE_CRATE_MATERIAL; break;
                case "ice": gameModeMaterial = GAME_MODE_ICE_MATERIAL; break;
                case "crystal": gameModeMaterial = GAME_MODE_CRYSTAL_MATERIAL; break;
                case "net": gameModeMaterial = GAME_MODE_NET_MATERIAL; break;
                case "steel": gameModeMaterial = GAME_MODE_STEEL_MATERIAL; break;
                case "lolloon": gameModeMaterial = GAME_MODE_LOLLON_MATERIAL; break;
                case "bats": gameModeMaterial = GAME_MODE_BAT_MATERIAL; break;
                case "mine": gameModeMaterial = GAME_MODE_MINE_MATERIAL; break;
                case "color": gameModeMaterial = GAME_MODE_COLOR_MATERIAL; break;
                case "uber": gameModeMaterial = GAME_MODE_UBER_MATERIAL; break;
                case "giftbox": gameModeMaterial = GAME_MODE_GIFTBOX_MATERIAL; break;
                }
                
                var rend = particles.GetComponent<Renderer>();
                // sharedMaterial swaps the material on the renderer itself, not on a per-instance
                // copy.
                rend.sharedMaterial = gameModeMaterial;
                particles.Play();
            }
        }
    }
}
