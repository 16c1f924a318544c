/*
 * Stands in for the host's undo system (Grasshopper.Kernel.Undo): each event captures what it is
 * about when it is made, and undoing a record puts those captures back, newest first.
 */
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo.Actions;

namespace Grasshopper.Kernel.Undo
{
    public interface IGH_UndoAction
    {
        void Undo(GH_Document doc);
    }

    public sealed class GH_UndoRecord
    {
        public GH_UndoRecord(string name) => Name = name;

        public string Name { get; }
        public List<IGH_UndoAction> Actions { get; } = new();

        public void AddAction(IGH_UndoAction action) => Actions.Add(action);

        public void Undo(GH_Document doc)
        {
            for (int i = Actions.Count - 1; i >= 0; i--) Actions[i].Undo(doc);
        }
    }

    public sealed class GH_UndoServer
    {
        private readonly GH_Document _doc;
        private readonly Stack<GH_UndoRecord> _records = new();

        internal GH_UndoServer(GH_Document doc) => _doc = doc;

        public void PushUndoRecord(GH_UndoRecord record) => _records.Push(record);

        /// <summary>What Ctrl+Z does: undoes the newest record and solves.</summary>
        public void Undo()
        {
            if (_records.Count == 0) return;
            _records.Pop().Undo(_doc);
            _doc.NewSolution(false);
        }
    }

    public sealed class GH_UndoUtil
    {
        internal GH_UndoUtil(GH_Document doc) { }

        public GH_UndoRecord CreateWireEvent(string name, IGH_Param param) => Record(name, new GH_WireAction(param));
        public GH_UndoRecord CreateGenericObjectEvent(string name, IGH_DocumentObject obj) => Record(name, new GH_GenericObjectAction(obj));
        public GH_UndoRecord CreateNickNameEvent(string name, IGH_DocumentObject obj) => Record(name, new GH_NickNameAction(obj));
        public GH_UndoRecord CreateAddObjectEvent(string name, IGH_DocumentObject obj) => Record(name, new GH_AddObjectAction(obj));
        public GH_UndoRecord CreateRemoveObjectEvent(string name, IGH_DocumentObject obj) => Record(name, new GH_RemoveObjectAction(obj));

        public GH_UndoRecord CreatePersistentDataEvent<T>(string name, GH_PersistentParam<T> param) where T : class, IGH_Goo
            => Record(name, new GH_PersistentDataAction<T>(param));

        private static GH_UndoRecord Record(string name, IGH_UndoAction action)
        {
            var record = new GH_UndoRecord(name);
            record.AddAction(action);
            return record;
        }
    }
}

namespace Grasshopper.Kernel.Undo.Actions
{
    public abstract class GH_ObjectUndoAction : IGH_UndoAction
    {
        protected GH_ObjectUndoAction(IGH_DocumentObject obj) => Object = obj;

        protected IGH_DocumentObject Object { get; }

        public void Undo(GH_Document doc)
        {
            Restore(doc);
            (Object as IGH_ActiveObject)?.ExpireSolution(false);
        }

        protected abstract void Restore(GH_Document doc);
    }

    public sealed class GH_WireAction : GH_ObjectUndoAction
    {
        private readonly List<IGH_Param> _sources;

        public GH_WireAction(IGH_Param param) : base(param) => _sources = param.Sources.ToList();

        protected override void Restore(GH_Document doc)
        {
            var param = (IGH_Param)Object;
            param.RemoveAllSources();
            foreach (var source in _sources) param.AddSource(source);
        }
    }

    public sealed class GH_GenericObjectAction : GH_ObjectUndoAction
    {
        private readonly object _state;

        public GH_GenericObjectAction(IGH_DocumentObject obj) : base(obj) => _state = (obj as GH_DocumentObject)?.CaptureState();

        protected override void Restore(GH_Document doc) => (Object as GH_DocumentObject)?.RestoreState(_state);
    }

    public sealed class GH_NickNameAction : GH_ObjectUndoAction
    {
        private readonly string _nickname;

        public GH_NickNameAction(IGH_DocumentObject obj) : base(obj) => _nickname = obj.NickName;

        protected override void Restore(GH_Document doc) => Object.NickName = _nickname;
    }

    public sealed class GH_DataModificationAction : GH_ObjectUndoAction
    {
        private readonly GH_DataMapping _mapping;
        private readonly bool _simplify, _reverse;

        public GH_DataModificationAction(IGH_Param param) : base(param)
            => (_mapping, _simplify, _reverse) = (param.DataMapping, param.Simplify, param.Reverse);

        protected override void Restore(GH_Document doc)
        {
            var param = (IGH_Param)Object;
            (param.DataMapping, param.Simplify, param.Reverse) = (_mapping, _simplify, _reverse);
        }
    }

    public sealed class GH_PersistentDataAction<T> : GH_ObjectUndoAction where T : class, IGH_Goo
    {
        private readonly GH_Structure<T> _data;

        public GH_PersistentDataAction(GH_PersistentParam<T> param) : base(param) => _data = param.PersistentData.Duplicate();

        protected override void Restore(GH_Document doc) => ((GH_PersistentParam<T>)Object).PersistentData = _data.Duplicate();
    }

    public sealed class GH_AddObjectAction : GH_ObjectUndoAction
    {
        public GH_AddObjectAction(IGH_DocumentObject obj) : base(obj) { }

        protected override void Restore(GH_Document doc) => doc.RemoveObject(Object, false);
    }

    public sealed class GH_RemoveObjectAction : GH_ObjectUndoAction
    {
        private readonly int _index;

        public GH_RemoveObjectAction(IGH_DocumentObject obj) : base(obj)
            => _index = obj.OnPingDocument()?.Objects.IndexOf(obj) ?? -1;

        protected override void Restore(GH_Document doc) => doc.AddObject(Object, false, _index);
    }
}
