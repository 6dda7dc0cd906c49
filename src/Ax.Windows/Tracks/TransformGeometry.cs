using System;
using System.Windows;
using AX.Editing;

namespace EVRARO {
    /// <summary>
    /// 한 장의 위치·크기·회전 셋. 숫자 네 개를
    /// 들고 다니는 대신 이 하나로 건넨다.
    /// </summary>
    public readonly record struct TransformValues(
        double PositionX, double PositionY, double Zoom, double Rotation
    ) {
        /// <summary>움직이지 않고(0), 그대로(1), 돌지 않음(0)</summary>
        public static TransformValues Identity => new TransformValues(0, 0, 1, 0);

        /// <summary>
        /// 시각 at에서 각 값을 계산한 셋.
        /// </summary>
        public static TransformValues At(Transform transform, double at) {
            return new TransformValues(
                transform.PositionX.Evaluate(at),
                transform.PositionY.Evaluate(at),
                transform.Zoom.Evaluate(at),
                transform.Rotation.Evaluate(at));
        }
    }

    /// <summary>
    /// 선택한 그림의 테두리 상자 — 가운데·너비·높이·회전.
    /// </summary>
    public readonly record struct TransformBox(Point Center, double Width, double Height, double Rotation) {
        /// <summary>가운데에서 sx·sy의 걸음(-1 또는 1)만큼 떨어진, 도는 만큼 돌아간 자리</summary>
        public Point Corner(int sx, int sy) {
            return TransformGeometry.Turn(new Point(Center.X + sx * Width / 2, Center.Y + sy * Height / 2), Center, Rotation);
        }

        /// <summary>네 모서리(왼위·오위·오아래·왼아래)</summary>
        public Point[] Corners() => new[] { Corner(-1, -1), Corner(1, -1), Corner(1, 1), Corner(-1, 1) };

        /// <summary>위쪽 변의 한가운데</summary>
        public Point TopCenter => TransformGeometry.Turn(new Point(Center.X, Center.Y - Height / 2), Center, Rotation);

        /// <summary>자리를 상자 기준으로 본 벡터(상자가 돌았어도 되돌려 잰다)</summary>
        public Vector Local(Point point) => TransformGeometry.Turn(point, Center, -Rotation) - Center;

        /// <summary>자리가 상자 안에 들었는지(도는 만큼 되돌려 잰다)</summary>
        public bool Contains(Point point, double margin = 0) {
            var local = Local(point);
            return Math.Abs(local.X) <= Width / 2 + margin && Math.Abs(local.Y) <= Height / 2 + margin;
        }
    }
}
