/*
 * Stores a 2D point in public fields x and y, which the X/Y properties and getX/getY read and
 * write directly, and constructors optionally tag it with a private id or a public val.
 * getDistance and dist both give Euclidean distance, while equals and contains match on exact
 * coordinates alone.
 */
using System;

namespace YoshiLib {
    public class GeoPoint {
        /// <summary>
        /// Reads only p[0] and p[1], so an array shorter than two throws IndexOutOfRangeException.
        /// </summary>
        public GeoPoint(double[] p) {
            this.x = p[0];
            this.y = p[1];
        }

        public double X { get { return this.x; } set { this.x = value; } }
        public double Y { get { return this.y; } set { this.y = value; } }

        public double x;
        public double y;

        private int id;

        public int val;
        public GeoPoint() {
            this.x = 0;
            this.y = 0;
        }

        public GeoPoint(double x, double y) {
            this.x = x;
            this.y = y;
        }

        public GeoPoint(double x, double y, int v) {
            this.x = x;
            this.y = y;
            this.val = v;
        }

        public GeoPoint(int id, double x, double y) {
            this.x = x;
            this.y = y;
            this.id = id;
        }

        /// <summary>
        /// Copies id but not val, so the copy's val stays 0.
        /// </summary>
        public GeoPoint(GeoPoint p) {
            this.x = p.x;
            this.y = p.y;
            this.id = p.id;
        }
        
        public double getX() { return this.x; }

        public double getY() { return this.y; }

        public double getArea() { return 0; }

        /// <summary>
        /// Example: from (0,0) to (3,4) gives sqrt(9+16) = 5.
        /// </summary>
        public double getDistance(GeoPoint p) {
            return Math.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y));
        }

        public String toString() {
            return "GeoPoint " + x + "," + y;
        }

        public override String ToString() {
            return "(" + x + "," + y + ")";
        }

        public bool contains(GeoPoint p) {
            return this.equals(p);
        }

        /// <summary>
        /// Uses exact == on x and y and ignores id and val, so a point with a NaN coordinate never
        /// matches, not even itself.
        /// </summary>
        public bool equals(Object o) {
            if(!(o is GeoPoint))
                return false;
            GeoPoint p = (GeoPoint)o;
            return p.x == this.x && p.y == this.y;
        }

        public double dist(GeoPoint p) {
            return Math.Sqrt(Math.Pow(this.x - p.x, 2) + Math.Pow(this.y - p.y, 2));
        }

    }
}
