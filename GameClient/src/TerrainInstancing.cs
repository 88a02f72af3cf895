using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Makes sure every active terrain tile is drawn instanced. It switches Draw Instanced on for any
    /// tile that has it off, and logs how many tiles it changed.
    /// </summary>
    public class TerrainInstancing : MonoBehaviour
    {
        void Start()
        {
            Terrain[] terrains = Terrain.activeTerrains;
            int fixedCount = 0;
            foreach (Terrain terrain in terrains)
            {
                // Tiles are counted before any is changed, so the log can report how many were off
                // out of the total.
                if (terrain != null && !terrain.drawInstanced) fixedCount++;
            }
            // When every tile is already instanced, nothing is changed and nothing is logged.
            if (fixedCount == 0) return;
            foreach (Terrain terrain in terrains)
            {
                if (terrain != null && !terrain.drawInstanced) terrain.drawInstanced = true;
            }

            Debug.Log($"TerrainInstancing: {fixedCount} of {terrains.Length} terrain tile(s) had Draw Instanced off and " +
                      "were switched to instanced rendering. Tick it on the tiles in the scene: the Scene view is what that still decides, and a player has it forced at build time.");
        }
    }
}
