/*
 * Listens to Rhino's application-wide document and command events and re-raises curve-related
 * changes as its own events for the rest of the plug-in. Object add, delete, undelete, replace and
 * layer-change callbacks are filtered down to curve objects. Replacements are classified as moves
 * or modifications using flags that the command begin and end handlers set and reset around each
 * command. Subscription happens in the constructor and must be undone through Dispose, because the
 * Rhino events are static and would otherwise keep this instance alive and still firing.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Commands;

namespace XPlanner.Events
{
    /// <summary>
    /// 文档监视器 - 监控文档级别的变化和地物变化
    /// </summary>
    public class DocumentWatcher : IDisposable
    {
        private bool _disposed;
        private RhinoDoc _currentDoc;
        /// <summary>
        /// Command-scope flags: set in OnCommandBegin and cleared in OnCommandEnd. OnObjectReplaced
        /// reads them between those two calls.
        /// </summary>
        private bool _isMoveCommand;
        private bool _isCopyCommand;
        private bool _isDragCommand;
        /// <summary>
        /// Curve lengths keyed by object id, captured at the start of a move, copy or drag command
        /// and emptied when any command ends.
        /// </summary>
        private readonly Dictionary<Guid, double> _curveOriginalLengths = new Dictionary<Guid, double>();
        
        // 地物变化事件
        public event EventHandler<CurveEventArgs> CurveAdded;
        public event EventHandler<CurveEventArgs> CurveRemoved;
        public event EventHandler<CurveEventArgs> CurveModified;
        public event EventHandler<CurveEventArgs> CurveMoved;
        public event EventHandler<CurveEventArgs> CurveCopied;
        
        // 图层事件
        public event EventHandler<LayerTableEventArgs> LayerTableChanged;

        public DocumentWatcher()
        {
            RegisterEventHandlers();
        }

        #region Event Registration
        
        /// <summary>
        /// All subscriptions are to static events, so each one here needs a matching removal in
        /// UnregisterEventHandlers.
        /// </summary>
        private void RegisterEventHandlers()
        {
            // 地物事件
            RhinoDoc.AddRhinoObject += OnObjectAdded;
            RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
            RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
            RhinoDoc.UndeleteRhinoObject += OnObjectUndeleted;
            
            // 属性变更
            RhinoDoc.ModifyObjectAttributes += OnAttributesModified;
            
            // 命令事件
            Command.BeginCommand += OnCommandBegin;
            Command.EndCommand += OnCommandEnd;
            
            // 文档事件
            RhinoDoc.ActiveDocumentChanged += OnActiveDocumentChanged;
            
            // 图层变化（使用 LayerTableEvent 事件参数）
            RhinoDoc.LayerTableEvent += OnLayerTableEvent;
        }

        private void UnregisterEventHandlers()
        {
            RhinoDoc.AddRhinoObject -= OnObjectAdded;
            RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
            RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
            RhinoDoc.UndeleteRhinoObject -= OnObjectUndeleted;
            RhinoDoc.ModifyObjectAttributes -= OnAttributesModified;
            Command.BeginCommand -= OnCommandBegin;
            Command.EndCommand -= OnCommandEnd;
            RhinoDoc.ActiveDocumentChanged -= OnActiveDocumentChanged;
            RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
        }
        
        #endregion

        #region Event Handlers
        
        private void OnObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            if (e.TheObject is CurveObject curveObj)
            {
                CurveAdded?.Invoke(this, new CurveEventArgs(curveObj));
            }
        }

        private void OnObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (e.TheObject is CurveObject curveObj)
            {
                CurveRemoved?.Invoke(this, new CurveEventArgs(curveObj));
            }
        }

        /// <summary>
        /// Rhino reports an edit as a replacement of the old object by a new one. Only pairs in
        /// which both objects are curves are handled; any other replacement raises nothing.
        /// </summary>
        private void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            // 检查是否是曲线对象的替换
            if (e.NewRhinoObject is CurveObject newCurve && e.OldRhinoObject is CurveObject oldCurve)
            {
                // 尝试检测是否是移动/复制操作
                if (_isMoveCommand || _isDragCommand)
                {
                    // 检查是否是同一几何体的位置变化
                    if (IsSameGeometry(oldCurve, newCurve))
                    {
                        CurveMoved?.Invoke(this, new CurveEventArgs(newCurve));
                        return;
                    }
                }
                
                CurveModified?.Invoke(this, new CurveEventArgs(newCurve));
            }
        }

        private void OnObjectUndeleted(object sender, RhinoObjectEventArgs e)
        {
            if (e.TheObject is CurveObject curveObj)
            {
                // Undo of a delete brings the curve back, so listeners treat it like a fresh
                // addition.
                CurveAdded?.Invoke(this, new CurveEventArgs(curveObj));
            }
        }

        private void OnAttributesModified(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (e.RhinoObject is CurveObject curveObj)
            {
                // 检查图层变化
                if (e.OldAttributes.LayerIndex != e.NewAttributes.LayerIndex)
                {
                    CurveModified?.Invoke(this, new CurveEventArgs(curveObj));
                }
            }
        }

        private void OnActiveDocumentChanged(object sender, DocumentEventArgs e)
        {
            // Tracked only for its model tolerance, which IsSameGeometry reads; until the first
            // switch it stays null.
            _currentDoc = e.Document;
        }

        private void OnLayerTableEvent(object sender, Rhino.DocObjects.Tables.LayerTableEventArgs e)
        {
            try
            {
                // Rebuilds Rhino's layer arguments as this namespace's LayerTableEventArgs, and
                // catches subscriber exceptions so they are logged instead of propagating into
                // Rhino's event dispatch.
                LayerTableChanged?.Invoke(this, new LayerTableEventArgs(e.EventType, e.OldState, e.NewState));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[XPlanner] LayerTableEvent error: " + ex.Message);
            }
        }

        private void OnCommandBegin(object sender, CommandEventArgs e)
        {
            // Matches on the English command name, lowercased, so the test does not depend on the
            // UI language or on letter case. A null name leaves all three flags false.
            string cmdNameLower = e.CommandEnglishName?.ToLowerInvariant();
            _isMoveCommand = cmdNameLower == "move";
            _isCopyCommand = cmdNameLower == "copy";
            _isDragCommand = cmdNameLower == "drag";
            
            // 存储当前曲线长度用于比较
            if (_isMoveCommand || _isCopyCommand || _isDragCommand)
            {
                StoreCurrentCurveLengths();
            }
        }

        /// <summary>
        /// Runs after every command, not only the three tracked ones, so no flag can carry over
        /// into the next command.
        /// </summary>
        private void OnCommandEnd(object sender, CommandEventArgs e)
        {
            _isMoveCommand = false;
            _isCopyCommand = false;
            _isDragCommand = false;
            _curveOriginalLengths.Clear();
        }
        
        #endregion

        #region Helper Methods
        
        /// <summary>
        /// Records the length of every curve object in the active document. On any failure the map
        /// is cleared, so it is either complete or empty, never partial.
        /// </summary>
        private void StoreCurrentCurveLengths()
        {
            try
            {
                _curveOriginalLengths.Clear();
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;
                
                foreach (var obj in doc.Objects.FindByObjectType(ObjectType.Curve))
                {
                    if (obj is CurveObject curveObj && curveObj.CurveGeometry != null)
                    {
                        _curveOriginalLengths[obj.Id] = curveObj.CurveGeometry.GetLength();
                    }
                }
            }
            catch (Exception ex)
            {
                _curveOriginalLengths.Clear();
                RhinoApp.WriteLine("[XPlanner] StoreCurrentCurveLengths error: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Treats two curves as the same shape when their lengths agree within the model tolerance
        /// and, for NURBS pairs, their control-point counts agree. For example, 5.000 and 5.004
        /// with tolerance 0.01 pass. Null geometry or any exception returns false, which makes the
        /// caller report a modification.
        /// </summary>
        private bool IsSameGeometry(CurveObject oldCurve, CurveObject newCurve)
        {
            try
            {
                if (oldCurve?.CurveGeometry == null || newCurve?.CurveGeometry == null)
                    return false;
                    
                // 比较长度来判断几何是否相同
                double lengthTolerance = _currentDoc?.ModelAbsoluteTolerance ?? 0.01;
                double oldLength = oldCurve.CurveGeometry.GetLength();
                double newLength = newCurve.CurveGeometry.GetLength();
                
                if (Math.Abs(oldLength - newLength) > lengthTolerance)
                    return false;
                    
                // 比较控制点数量
                if (oldCurve.CurveGeometry is NurbsCurve oldNurbs && newCurve.CurveGeometry is NurbsCurve newNurbs)
                {
                    if (oldNurbs.Points.Count != newNurbs.Points.Count)
                        return false;
                }
                
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion
        
        #region IDisposable
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer-path calls (disposing false) do nothing, and the flag stops the handlers from
        /// being removed twice on repeated Dispose calls.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
                return;

            UnregisterEventHandlers();
            _disposed = true;
        }
        #endregion
    }

    #region Event Args
    /// <summary>
    /// Carries a room and the kind of change made to it.
    /// </summary>
    public class RoomChangedEventArgs : EventArgs
    {
        public Model.Room Room { get; }
        public ChangeType ChangeType { get; }

        public RoomChangedEventArgs(Model.Room room, ChangeType changeType)
        {
            Room = room;
            ChangeType = changeType;
        }
    }

    /// <summary>
    /// Carries a wall and the kind of change made to it.
    /// </summary>
    public class WallChangedEventArgs : EventArgs
    {
        public Model.Wall Wall { get; }
        public ChangeType ChangeType { get; }

        public WallChangedEventArgs(Model.Wall wall, ChangeType changeType)
        {
            Wall = wall;
            ChangeType = changeType;
        }
    }

    /// <summary>
    /// Reports whether processing is running, with an optional message that defaults to null.
    /// </summary>
    public class ProcessingStatusChangedEventArgs : EventArgs
    {
        public bool IsProcessing { get; }
        public string Message { get; }

        public ProcessingStatusChangedEventArgs(bool isProcessing, string message = null)
        {
            IsProcessing = isProcessing;
            Message = message;
        }
    }

    /// <summary>
    /// Wraps the Rhino curve object involved in an add, remove, modify, move or copy notification.
    /// </summary>
    public class CurveEventArgs : EventArgs
    {
        public CurveObject CurveObject { get; }
        public CurveEventArgs(CurveObject curveObject)
        {
            CurveObject = curveObject;
        }
    }

    /// <summary>
    /// Local copy of a layer-table change, holding the event type and the layer state before and
    /// after the change; either state may be null.
    /// </summary>
    public class LayerTableEventArgs : EventArgs
    {
        public LayerTableEventType EventType { get; }
        public Layer OldLayer { get; }
        public Layer NewLayer { get; }
        
        public LayerTableEventArgs(LayerTableEventType eventType, Layer oldLayer = null, Layer newLayer = null)
        {
            EventType = eventType;
            OldLayer = oldLayer;
            NewLayer = newLayer;
        }
    }
    #endregion
}
