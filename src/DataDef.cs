using System.Collections.Generic;

namespace UniLib.DataDef;
/// <summary>
/// A module that the host program loads: Init, then Run.
/// </summary>
public interface IModule
{
    ISysCtrl SysCtrl { get; set; }
    IModule Parent { get; set; }
    string SN { get; set; }
    event ModuleDef.DataChangedFunc DataChanged;
    event ModuleDef.ModuleStateFunc StateChanged;
    List<IModule> GetChildren();
    DataStruct GetData(string key);
    List<ErrorCfg> GetErrorCfgs();
    List<MtdItem> GetMtdItems();
    ViewState GetMtdView();
    string GetName();
    ModuleState GetState();
    string GetVersion();
    bool Init(string sysCfg, string usrCfg);
    void Save();
    void Run();
    bool SetDataRange(string key, double Min, double Max);
    void SetModules(List<IModule> modules);
    bool SetMtdValue(MtdValue value);
    void SetRunState(RUNState state);
}

/// <summary>
/// The host's side: a module asks it for the data of other modules by key.
/// </summary>
public interface ISysCtrl
{
    DataStruct GetData(string key);
}

public class DataStruct
{
    public string Name { get; set; }
    public double Value { get; set; }
}

public static class ModuleDef
{
    public delegate void DataChangedFunc(IModule module, DataStruct data);
    public delegate void ModuleStateFunc(IModule module, ModuleState state);
}

public enum ModuleState
{
    Init
}

public enum RUNState
{
}

public class ErrorCfg
{
}

public class MtdItem
{
}

public class ViewState
{
}

public class MtdValue
{
}
