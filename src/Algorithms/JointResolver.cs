/*
 * Cleans up wall ends where walls meet at joints. For each joint flagged for update it looks up
 * the connected walls. A wall alone at a joint gets its previously trimmed end restored to the
 * original offset-curve domain. Two or more walls are sorted counterclockwise around the joint,
 * and each neighbouring pair has one offset curve of each wall trimmed or extended through a
 * zero-radius fillet. Walls' OffsetCurves entries are replaced in place and their start/end
 * trimmed flags are set or cleared, and errors are logged to the Rhino command line instead of
 * thrown.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using XPlanner.Model;
using XPlanner.Services;

namespace XPlanner.Algorithms
{
    public class JointResolver
    {
        private readonly double _modelTolerance;
        private readonly double _angleTolerance;
        /// <summary>
        /// Angle band in radians that TrimOrExtendPair uses to skip pairs that nearly overlap or
        /// nearly lie in line.
        /// </summary>
        private readonly double _acuteAngleRadians;
        /// <summary>
        /// Its X axis is angle zero for sorting, and its orientation sets the counterclockwise
        /// sense for every angle measured here.
        /// </summary>
        private readonly Plane _basePlane;

        public JointResolver(PlanningSettings settings)
        {
            // With no current document the tolerance falls back to 0.01; it decides when two curve
            // parameters count as equal.
            _modelTolerance = settings.DocSettings.CurrentDoc?.ModelAbsoluteTolerance ?? 0.01;
            _angleTolerance = settings.DocSettings.ModelAngleToleranceRadians;
            _acuteAngleRadians = settings.DocSettings.AcuteAngleRadians;
            _basePlane = settings.DocSettings?.BasePlane ?? Plane.WorldXY;
        }

        /// <summary>
        /// 解决所有墙体接头（主入口方法）
        /// </summary>
        public List<Wall> ResolveWallJoints(Dictionary<PointPositionKey, WallJoint> jointMap, Dictionary<Guid, Wall> wallDict)
        {
            try
            {
                var updatedWalls = new List<Wall>();

                // Joints are resolved independently, so a wall touching several updated joints is
                // appended once per joint and can appear more than once in the result.
                foreach (var kvp in jointMap)
                {
                    var joint = kvp.Value;
                    // The flag below is cleared even when resolution returned null, so a failed
                    // joint is not retried until something sets it again.
                    if (!joint.NeedsUpdate) continue;

                    // 解决接头连接关系
                    var affectedWalls = ResolveJointConnections(joint, wallDict);

                    // 标记接头已处理
                    joint.NeedsUpdate = false;

                    if (affectedWalls != null && affectedWalls.Count > 0)
                    {
                        updatedWalls.AddRange(affectedWalls);
                    }
                }

                return updatedWalls;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] ResolveWallJoints error: {ex}");
                // An exception discards the partial list, so callers get null rather than an empty
                // list.
                return null;
            }
        }

        /// <summary>
        /// 解决单个接头的连接关系
        /// </summary>
        private List<Wall> ResolveJointConnections(WallJoint joint, Dictionary<Guid, Wall> wallDict)
        {
            try
            {
                // 获取连接的墙体信息
                var connections = GetConnectedWalls(joint, wallDict);

                // A joint whose wall ids are all missing from wallDict yields null, which
                // ResolveWallJoints treats as no affected walls.
                if (connections.Count == 0)
                {
                    return null;
                }

                // One wall means a free end: if that end was trimmed or extended earlier, both
                // offsets are restored at that end and the flag is cleared; otherwise the wall is
                // returned unchanged.
                if (connections.Count == 1)
                {
                    // 单墙接头：将墙体标记为非修剪状态
                    var wallData = connections[0];

                    if (wallData.CurveEnd == CurveEnd.Start && wallData.Wall.IsStartTrimmedOrExtended)
                    {
                        ResetOffsetCurves(wallData);
                        wallData.Wall.IsStartTrimmedOrExtended = false;
                    }
                    else if (wallData.CurveEnd == CurveEnd.End && wallData.Wall.IsEndTrimmedOrExtended)
                    {
                        ResetOffsetCurves(wallData);
                        wallData.Wall.IsEndTrimmedOrExtended = false;
                    }

                    return connections.Select(w => w.Wall).ToList();
                }

                // 多墙接头：按角度排序并处理相邻墙体
                SortWallsByAngle(connections);            

                // The modulo wraps the last wall back to the first, so the gap across the +X
                // direction is handled too. With two walls the pair is visited as A,B and then
                // B,A, and since the offset side chosen depends on which wall comes first, each
                // visit works on a different offset curve of each wall.
                for (int i = 0; i < connections.Count; i++)
                {
                    var wall1Data = connections[i];
                    var wall2Data = connections[(i + 1) % connections.Count];

                    // A zero-thickness wall leaves both gaps next to it untouched.
                    if (wall1Data.Wall.IsZeroThickness || wall2Data.Wall.IsZeroThickness) continue;

                    // 处理墙体对
                    TrimOrExtendPair(wall1Data, wall2Data);
                }

                return connections.Select(w => w.Wall).ToList();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] ResolveJointConnections error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// 重置墙体的偏移曲线到原始长度
        /// </summary> 
        private void ResetOffsetCurves(WallConnectionData wallData)
        {
            try
            {
                var wall = wallData.Wall;

                // Both offsets are reset at the same end; an unknown CurveEnd does nothing.
                switch (wallData.CurveEnd)
                {
                    case CurveEnd.Start:
                        ResetOffsetParam(wall, 0, wall.OriginalLeftOffsetDomain, true);
                        ResetOffsetParam(wall, 1, wall.OriginalRightOffsetDomain, true);
                        break;

                    case CurveEnd.End:
                        ResetOffsetParam(wall, 0, wall.OriginalLeftOffsetDomain, false);
                        ResetOffsetParam(wall, 1, wall.OriginalRightOffsetDomain, false);
                        break;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] ResetOffsetCurves error: {ex}");
            }
        }


        /// <summary>
        /// 重置单个偏移曲线参数
        /// </summary>
        /// <param name="wall">墙体对象</param>
        /// <param name="offsetIndex">偏移索引 (0=左侧, 1=右侧)</param>
        /// <param name="originalDomain">原始参数域</param>
        /// <param name="atStart">操作起始端 (true=起点, false=终点)</param>
        private void ResetOffsetParam(Wall wall, int offsetIndex, Interval originalDomain, bool atStart)
        {
            Curve curve = wall.OffsetCurves[offsetIndex];
            double curveParam = atStart ? curve.Domain.T0 : curve.Domain.T1;
            double originalParam = atStart ? originalDomain.T0 : originalDomain.T1;

            // Ends already within model tolerance of the original are left as they are, avoiding a
            // needless curve replacement.
            if (Math.Abs(curveParam - originalParam) < _modelTolerance) return;

            Curve newCurve;
            // Parameters are compared directly with the stored original domain, so the current
            // curve must share that parameterization. At the start, a T0 below the original means
            // the end runs past it and is trimmed back, while a T0 above it is extended; the end
            // side mirrors this. Example: current [-0.5, 10], original [0, 10] gives Trim(0, 10).
            if (atStart)
            {
                newCurve = curveParam < originalParam 
              ? curve.Trim(originalParam, curve.Domain.T1)
                : curve.Extend(originalParam, curve.Domain.T1);
            }
            else
            {
                newCurve = curveParam > originalParam
                    ? curve.Trim(curve.Domain.T0, originalParam)
                    : curve.Extend(curve.Domain.T0, originalParam);
            }

            // If Trim or Extend fails the old curve stays; otherwise it is disposed before its
            // slot takes the new one.
            if (newCurve != null)
            {
                wall.OffsetCurves[offsetIndex].Dispose();
                wall.OffsetCurves[offsetIndex] = newCurve;
            }
        }

        /// <summary>
        /// 获取与接头连接的墙体信息
        /// </summary>
        private static List<WallConnectionData> GetConnectedWalls(WallJoint joint, Dictionary<Guid, Wall> wallDict)
        {
            var connections = new List<WallConnectionData>();

            foreach (var connection in joint.ConnectedWalls)
            {
                // Ids missing from wallDict, or mapped to null, are dropped, so the caller can see
                // fewer walls than the joint lists.
                if (wallDict.TryGetValue(connection.Key, out var wall) && wall != null)
                {
                    connections.Add(new WallConnectionData
                    {
                        Wall = wall,
                        CurveEnd = connection.Value,
                        JointPosition = joint.Position
                    });
                }
            }

            return connections;
        }

        /// <summary>
        /// 按角度排序墙体（从BasePlane的+X轴正向开始，逆时针）
        /// </summary>
        private void SortWallsByAngle(List<WallConnectionData> connections)
        {
            foreach (var connection in connections)
            {
                // Each tangent points away from the joint, and the plane-based VectorAngle gives
                // its counterclockwise angle from the base X axis, e.g. π/2 for a wall heading
                // along +Y and 3π/2 for one along −Y.
                var wallTangent = GetWallTangentAtJoint(connection);
                // 计算相对于BasePlane.XAxis的角度
                var angle = Vector3d.VectorAngle(_basePlane.XAxis, wallTangent, _basePlane);
                connection.SortAngle = angle;
            }

            // Ascending order puts walls in counterclockwise order, so neighbours in the list are
            // neighbours around the joint.
            connections.Sort((a, b) => a.SortAngle.CompareTo(b.SortAngle));
        }

        /// <summary>
        /// 获取墙体在接头处的切线方向
        /// </summary>
        private static Vector3d GetWallTangentAtJoint(WallConnectionData wallData)
        {
            // The end tangent is reversed so both cases point away from the joint and their angles
            // compare directly; an unknown end falls back to world X.
            switch (wallData.CurveEnd)
            {
                case CurveEnd.Start:
                    return wallData.Wall.SourceCurve.TangentAtStart;
                case CurveEnd.End:
                    return -wallData.Wall.SourceCurve.TangentAtEnd; // 取反，让方向指向外
                default:
                    return Vector3d.XAxis;
            }
        }

        /// <summary>
        /// 处理墙体对的修剪和扩展
        /// </summary>
        private void TrimOrExtendPair(WallConnectionData wallData1, WallConnectionData wallData2)
        {
            try
            {
                // A wall with both ends at this joint would be paired with itself, so such a pair
                // is skipped.
                if (wallData1.Wall.Id == wallData2.Wall.Id) return;

                // 计算夹角
                var tangent1 = GetWallTangentAtJoint(wallData1);
                var tangent2 = GetWallTangentAtJoint(wallData2);
                // The angle runs counterclockwise from wall 1 to wall 2. Pairs within
                // _acuteAngleRadians of 0 or 2π, or of π, are skipped. Example with a 0.2 rad
                // band: 0.1 and 3.1 are skipped, 1.57 goes on.
                var angleInRadians = Vector3d.VectorAngle(tangent1, tangent2, _basePlane);
                if (angleInRadians < _acuteAngleRadians
                    || angleInRadians > 2 * Math.PI - _acuteAngleRadians
                    || (angleInRadians > Math.PI - _acuteAngleRadians && angleInRadians < Math.PI + _acuteAngleRadians))
                    return;

                // 取出Offset Curve并计算Fillet
                var offsetInfo1 = GetOffsetCurveInfo(wallData1, true);
                var offsetInfo2 = GetOffsetCurveInfo(wallData2, false);

                if (offsetInfo1.Curve == null || offsetInfo2.Curve == null) return;

                // Radius zero with trimming on and joining off asks Rhino to trim or extend both
                // offsets to where they meet near the joint points, returning separate curves; any
                // count other than two leaves the pair untouched.
                var fillets = Curve.CreateFilletCurves(
                    offsetInfo1.Curve, wallData1.JointPosition,
                    offsetInfo2.Curve, wallData2.JointPosition,
                    0.0d, false, true, false, _modelTolerance, _angleTolerance);

                if (fillets == null || fillets.Length != 2) return;

                // 应用修剪或扩展
                ApplyTrimExtendPair(wallData1, wallData2, offsetInfo1, offsetInfo2, fillets);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] TrimOrExtendPair error: {ex}");
            }
        }

        /// <summary>
        /// 获取参与计算的Offset Curve信息
        /// </summary>
        private static OffsetCurveInfo GetOffsetCurveInfo(WallConnectionData wallData, bool isFirstWall)
        {
            var wall = wallData.Wall;
            var info = new OffsetCurveInfo();

            switch (wallData.CurveEnd)
            {
                case CurveEnd.Start:
                    // At a start end the first wall takes offset 0 and the second offset 1; at an
                    // end the indices swap. The kept parameter is the offset's end away from the
                    // joint.
                    info.OffsetIndex = isFirstWall ? 0 : 1;
                    info.Curve = wall.OffsetCurves[info.OffsetIndex];
                    info.PreservingParam = info.Curve.Domain.T1;
                    break;
                case CurveEnd.End:
                    info.OffsetIndex = isFirstWall ? 1 : 0;
                    info.Curve = wall.OffsetCurves[info.OffsetIndex];
                    info.PreservingParam = info.Curve.Domain.T0;
                    break;
            }

            return info;
        }

        /// <summary>
        /// 应用墙体对的修剪和扩展
        /// </summary>
        private void ApplyTrimExtendPair(
            WallConnectionData wallData1, WallConnectionData wallData2,
            OffsetCurveInfo info1, OffsetCurveInfo info2,
            Curve[] fillets)
        {
            try
            {
                // 获取fillet的保留参数
                var fillet1Param = GetFilletParam(fillets[0], wallData1);
                var fillet2Param = GetFilletParam(fillets[1], wallData2);

                // Both walls are checked before either is changed, so a failed check leaves the
                // pair as it was.
                if (!ValidateParams(wallData1, wallData2, info1.PreservingParam, info2.PreservingParam, fillet1Param, fillet2Param))
                    return;

                // 应用到各墙体
                ApplyTrimExtendSingle(wallData1.Wall, info1, fillets[0],
                    info1.PreservingParam, fillet1Param, wallData1.CurveEnd);
                ApplyTrimExtendSingle(wallData2.Wall, info2, fillets[1],
                    info2.PreservingParam, fillet2Param, wallData2.CurveEnd);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] ApplyTrimExtendPair error: {ex}");
            }
        }

        /// <summary>
        /// 获取fillet曲线上的参数
        /// </summary>
        private static double GetFilletParam(Curve fillet, WallConnectionData wallData)
        {
            if (fillet == null) return double.NaN;

            switch (wallData.CurveEnd)
            {
                case CurveEnd.Start:
                    return fillet.Domain.T1;
                case CurveEnd.End:
                    return fillet.Domain.T0;
                default:
                    return double.NaN;
            }
        }

        private static bool ValidateParams(WallConnectionData wd1, WallConnectionData wd2, double preserve1, double preserve2, double fillet1, double fillet2)
        {
            if (double.IsNaN(preserve1) || double.IsNaN(preserve2) || double.IsNaN(fillet1) || double.IsNaN(fillet2))
                return false;

            return IsValidTrimDirection(wd1, preserve1, fillet1) && IsValidTrimDirection(wd2, preserve2, fillet2);
        }

        /// <summary>
        /// 验证修剪方向的有效性
        /// </summary>
        private static bool IsValidTrimDirection(WallConnectionData wallData, double preserveParam, double filletParam)
        {
            switch (wallData.CurveEnd)
            {
                case CurveEnd.Start:
                    // At a start end the fillet parameter must not exceed the kept end, since
                    // Trim(fillet, preserve) needs an increasing interval; the end case mirrors
                    // it.
                    return filletParam <= preserveParam;
                case CurveEnd.End:
                    return filletParam >= preserveParam;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 应用单个墙体的修剪或扩展
        /// </summary>
        private void ApplyTrimExtendSingle(Wall wall, OffsetCurveInfo info, Curve fillet,
            double preserveParam, double filletParam, CurveEnd curveEnd)
        {
            try
            {
                Curve newCurve;

                // 如果参数非常接近，直接用fillet替换
                if (Math.Abs(filletParam - preserveParam) < _modelTolerance)
                {
                    newCurve = fillet;
                }
                else
                {
                    // 修剪
                    switch (curveEnd)
                    {
                        case CurveEnd.Start:
                            newCurve = info.Curve.Trim(filletParam, preserveParam);
                            break;
                        case CurveEnd.End:
                            newCurve = info.Curve.Trim(preserveParam, filletParam);
                            break;
                        default:
                            newCurve = null;
                            break;
                    }

                    // A failed trim falls back to the fillet curve for this slot.
                    if (newCurve == null)
                        newCurve = fillet;
                }

                // 更新偏移曲线
                wall.OffsetCurves[info.OffsetIndex].Dispose();
                // The flag set below is what lets a later single-wall pass in
                // ResolveJointConnections restore this end through ResetOffsetCurves.
                wall.OffsetCurves[info.OffsetIndex] = newCurve;

                // 标记状态用于重置
                if (curveEnd == CurveEnd.Start)
                    wall.IsStartTrimmedOrExtended = true;
                else if (curveEnd == CurveEnd.End)
                    wall.IsEndTrimmedOrExtended = true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] ApplyTrimExtendSingle error: {ex}");
            }
        }

        /// <summary>
        /// 墙体连接数据
        /// </summary>
        public class WallConnectionData
        {
            public Wall Wall { get; set; }
            public CurveEnd CurveEnd { get; set; }
            /// <summary>
            /// Pick point telling CreateFilletCurves which end of each offset curve to work on.
            /// </summary>
            public Point3d JointPosition { get; set; }
            /// <summary>
            /// Filled by SortWallsByAngle and only meaningful after that call.
            /// </summary>
            public double SortAngle { get; set; }
        }

        /// <summary>
        /// 偏移曲线信息
        /// </summary>
        public class OffsetCurveInfo
        {
            public Curve Curve { get; set; }
            /// <summary>
            /// Slot in Wall.OffsetCurves chosen by GetOffsetCurveInfo, 0 or 1.
            /// </summary>
            public int OffsetIndex { get; set; }
            /// <summary>
            /// Offset parameter at the end away from the joint; trimming keeps the span between it
            /// and the fillet parameter.
            /// </summary>
            public double PreservingParam { get; set; }
        }
    }
}
