// Stand-in for Unity's LayerMask, with the project's layer names as a fixed table.
namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            string[] fixedNames = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
                "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
                "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke" };
            fixedNames.CopyTo(s_names, 0);
        }

        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
                if (s_names[i] != null && s_names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new System.ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }
}
