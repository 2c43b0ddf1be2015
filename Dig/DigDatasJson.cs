/*
 * Carries one inclinometer reading (a mark, a distance and an angle) as a DatasJson entry. Each
 * value sits in a private field behind a lowercase property.
 */
using SensorHub.Servers.JsonFormat;

namespace SensorHub.Dig
{
    public class DigDatasJson : DatasJson
    {
        private int markValue;
        public int mark { get => markValue; set => markValue = value; }
        private double distanceValue;
        public double distance { get => distanceValue; set => distanceValue = value; }
        private double angleValue;
        public double angle { get => angleValue; set => angleValue = value; }

        /// <summary>
        /// Sets the three values through their properties.
        /// </summary>
        public DigDatasJson(int mark, double distance, double angle)
        {
            this.mark = mark;
            this.distance = distance;
            this.angle = angle;
        }
    }
}
