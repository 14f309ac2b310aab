// Stand-in for Unity's UnityEngine.Bounds and BoundsInt: boxes as values with real containment and overlap tests.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public partial struct Bounds : IEquatable<Bounds>
    {
        Vector3 m_Center;
        Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public Vector3 size
        {
            get => m_Extents * 2f;
            set => m_Extents = value * 0.5f;
        }

        public Vector3 min
        {
            get => m_Center - m_Extents;
            set => SetMinMax(value, max);
        }

        public Vector3 max
        {
            get => m_Center + m_Extents;
            set => SetMinMax(min, value);
        }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public static bool operator ==(Bounds a, Bounds b) => a.m_Center == b.m_Center && a.m_Extents == b.m_Extents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public bool Equals(Bounds other) => m_Center.Equals(other.m_Center) && m_Extents.Equals(other.m_Extents);
        public override bool Equals(object other) => other is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(m_Center, m_Extents);
        public override string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
    }

    [Serializable]
    public partial struct BoundsInt : IEquatable<BoundsInt>
    {
        [SerializeField] Vector3Int m_Position;
        [SerializeField] Vector3Int m_Size;

        public BoundsInt(int xMin, int yMin, int zMin, int sizeX, int sizeY, int sizeZ)
        {
            m_Position = new Vector3Int(xMin, yMin, zMin);
            m_Size = new Vector3Int(sizeX, sizeY, sizeZ);
        }

        public BoundsInt(Vector3Int position, Vector3Int size)
        {
            m_Position = position;
            m_Size = size;
        }

        public Vector3Int position
        {
            get => m_Position;
            set => m_Position = value;
        }

        public Vector3Int size
        {
            get => m_Size;
            set => m_Size = value;
        }

        public int x
        {
            get => m_Position.x;
            set => m_Position.x = value;
        }

        public int y
        {
            get => m_Position.y;
            set => m_Position.y = value;
        }

        public int z
        {
            get => m_Position.z;
            set => m_Position.z = value;
        }

        public Vector3 center => new Vector3(x + m_Size.x / 2f, y + m_Size.y / 2f, z + m_Size.z / 2f);

        public Vector3Int min
        {
            get => new Vector3Int(xMin, yMin, zMin);
            set
            {
                xMin = value.x;
                yMin = value.y;
                zMin = value.z;
            }
        }

        public Vector3Int max
        {
            get => new Vector3Int(xMax, yMax, zMax);
            set
            {
                xMax = value.x;
                yMax = value.y;
                zMax = value.z;
            }
        }

        public int xMin
        {
            get => Math.Min(m_Position.x, m_Position.x + m_Size.x);
            set
            {
                int oldMax = xMax;
                m_Position.x = value;
                m_Size.x = oldMax - value;
            }
        }

        public int yMin
        {
            get => Math.Min(m_Position.y, m_Position.y + m_Size.y);
            set
            {
                int oldMax = yMax;
                m_Position.y = value;
                m_Size.y = oldMax - value;
            }
        }

        public int zMin
        {
            get => Math.Min(m_Position.z, m_Position.z + m_Size.z);
            set
            {
                int oldMax = zMax;
                m_Position.z = value;
                m_Size.z = oldMax - value;
            }
        }

        public int xMax
        {
            get => Math.Max(m_Position.x, m_Position.x + m_Size.x);
            set => m_Size.x = value - m_Position.x;
        }

        public int yMax
        {
            get => Math.Max(m_Position.y, m_Position.y + m_Size.y);
            set => m_Size.y = value - m_Position.y;
        }

        public int zMax
        {
            get => Math.Max(m_Position.z, m_Position.z + m_Size.z);
            set => m_Size.z = value - m_Position.z;
        }

        public IEnumerable<Vector3Int> allPositionsWithin
        {
            get
            {
                for (int iz = zMin; iz < zMax; iz++)
                for (int iy = yMin; iy < yMax; iy++)
                for (int ix = xMin; ix < xMax; ix++)
                    yield return new Vector3Int(ix, iy, iz);
            }
        }

        public bool Contains(Vector3Int p) =>
            p.x >= xMin && p.y >= yMin && p.z >= zMin && p.x < xMax && p.y < yMax && p.z < zMax;

        public void SetMinMax(Vector3Int minPosition, Vector3Int maxPosition)
        {
            m_Position = minPosition;
            m_Size = maxPosition - minPosition;
        }

        public static bool operator ==(BoundsInt a, BoundsInt b) => a.m_Position == b.m_Position && a.m_Size == b.m_Size;
        public static bool operator !=(BoundsInt a, BoundsInt b) => !(a == b);
        public bool Equals(BoundsInt other) => this == other;
        public override bool Equals(object other) => other is BoundsInt b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(m_Position, m_Size);
        public override string ToString() => $"Position: {m_Position}, Size: {m_Size}";
    }
}
