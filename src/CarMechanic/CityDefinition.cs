namespace Devolution.CarMechanic
{
    /// <summary>
    /// Map ids, as WorldSync.CurrentMap reports them, of the worlds whose customers follow their own rules.
    /// </summary>
    public static class CityDefinition
    {
        /// <summary>The City, where the tutorial customer and the full "boss" order come.</summary>
        public const int CarMechanicMap = 0;
        /// <summary>The Forest, whose caveman customers raid the shop when their patience runs out.</summary>
        public const int ForestMap = 1;
    }
}
