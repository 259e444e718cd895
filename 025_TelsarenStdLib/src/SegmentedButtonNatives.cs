/*
 * Backs a script segmented button with a native model per instance, plus tag and icon array fields
 * that stay index-aligned with the model's rows. Register exposes properties and methods under
 * every alias from SegmentedButtonApi.NamesFor and sends structural edits through Edit, so the
 * arrays follow the rows. The Constructor hook connects the model's Changed callback to the host's
 * changed action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.VM;

namespace Telsaren.StdLib;

public static class SegmentedButtonNatives
{
    /// <summary>
    /// Both fields hold VM arrays with one entry per row, in row order; unset tags and missing
    /// icons are Nothing.
    /// </summary>
    public const string TagsField="$segmentedTags"; public const string IconsField="$segmentedIcons";
    /// <summary>
    /// Weak keys let a model be collected together with its instance.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TelsarenInstance,SegmentedButtonModel> Models=new();
    public static SegmentedButtonModel GetModel(TelsarenInstance instance)=>Models.GetValue(instance,_=>new());
    /// <summary>
    /// Gives the target its own model copy and fresh tag and icon arrays, retained for native
    /// storage, then points Changed at the target so events report the clone rather than the
    /// source.
    /// </summary>
    public static void Clone(Telsaren.VM.VM vm,TelsarenInstance source,TelsarenInstance target,System.Action<TelsarenInstance,SegmentedButtonModel,bool> changed){var model=GetModel(source).Clone();Models.AddOrUpdate(target,model);foreach(string field in new[]{TagsField,IconsField}){Value copy=vm.CreateArray(source.GetField(field).AsArray.ToList());vm.RetainValueForNativeStorage(copy);target.SetField(field,copy);}model.Changed=sel=>changed(target,model,sel);}
    public static void Register(Telsaren.VM.VM vm,System.Action<TelsarenInstance,SegmentedButtonModel> initialise,System.Action<TelsarenInstance,SegmentedButtonModel,bool> changed,System.Func<Value,bool> isPicture,string className="SegmentedButton"){
        // a[0] is the script instance in every handler, so script arguments start at a[1].
        vm.RegisterNativeMethod(className,"Constructor",0,(v,a)=>{var i=a[0].AsObject;var m=GetModel(i);m.Changed=s=>changed(i,m,s);initialise(i,m);return Value.NothingValue;});
        // SelectionMode reads 1 for multiple selection and 0 otherwise; SelectedSegmentText is
        // empty while SingleIndex is negative.
        Prop("SegmentCount",m=>Value.Int(m.Rows.Count));Prop("SelectionMode",m=>Value.Int(m.Multiple?1:0),(m,v)=>m.SetMultiple(v.AsInt));Prop("AllowEmptySelection",m=>Value.Bool(m.AllowEmptySelection),(m,v)=>m.SetAllowEmpty(v.AsBool));Prop("EqualSegmentWidths",m=>Value.Bool(m.EqualSegmentWidths),(m,v)=>m.SetEqualWidths(v.AsBool));Prop("SelectedSegmentIndex",m=>Value.Int(m.SingleIndex),(m,v)=>m.SelectSingle(v.AsInt));Prop("SelectedSegmentText",m=>Value.Str(m.SingleIndex<0?"":m.Rows[m.SingleIndex].Text));Prop("SelectedSegmentIndexes",m=>vm.CreateArray(m.SelectedIndexes.Select(i=>Value.Int(i)).ToList()));
        // Edits that change rows, symbols or icons go through Edit. SetSegmentIcon checks the
        // index before the type, and if the edit leaves Revision unchanged for a non-Nothing icon
        // it still raises Changed(false).
        Method("AddSegment",1,(i,m,a)=>Edit(i,m,()=>m.Insert(m.Rows.Count,a[1].AsString)));Method("AddSegmentAt",2,(i,m,a)=>Edit(i,m,()=>m.Insert(a[1].AsInt,a[2].AsString)));Method("RemoveSegment",1,(i,m,a)=>Edit(i,m,()=>m.Remove(a[1].AsInt)));Method("RemoveAllSegments",0,(i,m,_)=>Edit(i,m,m.Clear));Method("MoveSegment",2,(i,m,a)=>Edit(i,m,()=>m.Move(a[1].AsInt,a[2].AsInt)));Method("SegmentTextAt",1,(_,m,a)=>Value.Str(m.Rows[m.Index(a[1].AsInt)].Text));Method("SegmentEnabled",1,(_,m,a)=>Value.Bool(m.Rows[m.Index(a[1].AsInt)].Enabled));Method("SegmentSymbolAt",1,(_,m,a)=>Value.Int(m.Rows[m.Index(a[1].AsInt)].Symbol));Method("SegmentIconAt",1,(_,m,a)=>m.Rows[m.Index(a[1].AsInt)].Icon is {} icon ? Value.Obj(icon) : Value.NothingValue);Method("SegmentSelected",1,(_,m,a)=>Value.Bool(m.Rows[m.Index(a[1].AsInt)].Selected));Method("SetSegmentText",2,(_,m,a)=>{m.SetText(a[1].AsInt,a[2].AsString);return Value.NothingValue;});Method("SetSegmentEnabled",2,(_,m,a)=>{m.SetEnabled(a[1].AsInt,a[2].AsBool);return Value.NothingValue;});Method("SetSegmentSymbol",2,(i,m,a)=>Edit(i,m,()=>m.SetSymbol(a[1].AsInt,a[2].AsInt)));Method("SetSegmentIcon",2,(i,m,a)=>{m.Index(a[1].AsInt);if(!a[2].IsNothing&&(!a[2].IsObject||!isPicture(a[2])))throw new RuntimeError("SetSegmentIcon requires a Picture or Nothing.",Telsaren.Compiler.SourceLocation.None,ErrorCategory.TypeMismatch);long r=m.Revision;Edit(i,m,()=>m.SetIcon(a[1].AsInt,a[2].IsNothing?null:a[2].AsObject));if(m.Revision==r&&!a[2].IsNothing)m.Changed?.Invoke(false);return Value.NothingValue;});Method("SetSegmentSelected",2,(_,m,a)=>{m.SetSelected(a[1].AsInt,a[2].AsBool);return Value.NothingValue;});Method("SegmentTagAt",1,(i,m,a)=>i.GetField(TagsField).AsArray[m.Index(a[1].AsInt)]);Method("SetSegmentTag",2,(i,m,a)=>{int x=m.Index(a[1].AsInt);var arr=i.GetField(TagsField).AsArray.ToArray();arr[x]=a[2];SetParallel(i,TagsField,arr);return Value.NothingValue;});

        // Each getter and optional setter is registered once per alias name, and every call looks
        // up the model lazily.
        void Prop(string name,System.Func<SegmentedButtonModel,Value> get,System.Action<SegmentedButtonModel,Value>? set=null){foreach(string member in SegmentedButtonApi.NamesFor(name)){vm.RegisterNativeProperty(className,member,(v,a)=>{var i=a[0].AsObject;var m=GetModel(i);return get(m);});if(set!=null)vm.RegisterNativePropertySetter(className,member,(v,a)=>{var i=a[0].AsObject;var m=GetModel(i);set(m,a[1]);return Value.NothingValue;});}}
        void Method(string name,int arity,System.Func<TelsarenInstance,SegmentedButtonModel,Value[],Value> call){foreach(string member in SegmentedButtonApi.NamesFor(name))vm.RegisterNativeMethod(className,member,arity,(v,a)=>{var i=a[0].AsObject;return call(i,GetModel(i),a.ToArray());});}
        // Snapshots tags keyed by row Id (ToDictionary needs distinct Ids), runs the edit with
        // Changed captured into sel, then rebuilds tags by Id so they follow their rows: rows
        // A,B,C tagged t1,t2,t3 that end as B,C,A get t2,t3,t1, and new rows get Nothing. The
        // finally block restores Changed even if the edit throws, and then it fires once with the
        // last captured value.
        Value Edit(TelsarenInstance i,SegmentedButtonModel m,System.Action edit){var old=i.TryGetField(TagsField,out var tags)&&tags.IsArray?tags.AsArray.ToArray():Array.Empty<Value>();var byId=m.Rows.Select((r,n)=>(r.Id,n<old.Length?old[n]:Value.NothingValue)).ToDictionary(x=>x.Id,x=>x.Item2);var prev=m.Changed;bool? sel=null;m.Changed=v=>sel=v;try{edit();SetParallel(i,TagsField,m.Rows.Select(r=>byId.GetValueOrDefault(r.Id,Value.NothingValue)).ToArray());SetParallel(i,IconsField,m.Rows.Select(r=>r.Icon==null?Value.NothingValue:Value.Obj(r.Icon)).ToArray());}finally{m.Changed=prev;}if(sel is {} s)prev?.Invoke(s);return Value.NothingValue;}
        // Swaps in a new retained array, then releases the previous field value, or Nothing if the
        // field was absent.
        void SetParallel(TelsarenInstance i,string field,IReadOnlyList<Value> values){var old=i.TryGetField(field,out var v)?v:Value.NothingValue;var arr=vm.CreateArray(values.ToList());vm.RetainValueForNativeStorage(arr);i.SetField(field,arr);vm.ReleaseValueFromNativeStorage(old);}
    }
}
