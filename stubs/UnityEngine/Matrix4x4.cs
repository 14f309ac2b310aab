// Stand-in for Unity's UnityEngine.Matrix4x4: a 4x4 transform matrix with real products (identity, TRS, multiply).
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct Matrix4x4
    {
        // Column-major: m<row><column>.
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        public float this[int row, int column]
        {
            get
            {
                // A row + column * 4 outside 0..15 falls to the default case and reads m33 here;
                // Unity throws IndexOutOfRangeException for it.
                switch (row + column * 4)
                {
                    case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                    case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                    case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                    case 12: return m03; case 13: return m13; case 14: return m23; default: return m33;
                }
            }
            set
            {
                // Likewise an index outside 0..15 writes m33 here instead of throwing.
                switch (row + column * 4)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; default: m33 = value; break;
                }
            }
        }

        // Translation * Rotation * Scale.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = identity;
            var xAxis = q * new Vector3(s.x, 0, 0);
            var yAxis = q * new Vector3(0, s.y, 0);
            var zAxis = q * new Vector3(0, 0, s.z);
            m.m00 = xAxis.x; m.m10 = xAxis.y; m.m20 = xAxis.z;
            m.m01 = yAxis.x; m.m11 = yAxis.y; m.m21 = yAxis.z;
            m.m02 = zAxis.x; m.m12 = zAxis.y; m.m22 = zAxis.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int row = 0; row < 4; row++)
            for (int col = 0; col < 4; col++)
            {
                float sum = 0;
                for (int k = 0; k < 4; k++)
                    sum += a[row, k] * b[k, col];
                r[row, col] = sum;
            }
            return r;
        }
    }
}
