/*
 * Hosts the display as a module. Init loads the slot config from the XML path, or writes six
 * default slots there. Run then opens the port on a background task and starts both the refresh
 * loop and a button-polling loop. The polling loop resets a consumable in ConsumableManager once
 * its slot button stays pressed for three polls, then repaints that slot. SetPosID moves a
 * consumable between slots and saves the config after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using UniLib.Common;
using UniLib.DataDef;
using UniLib.Logger;

namespace UniLib.Modules;
public class DGUS2Module : IModule
{
    /// <summary>
    /// The XML path given to Init; Save writes back to the same path.
    /// </summary>
    public string _sysCfg = String.Empty;
    public DGUS2Equipment dGUS2Equipment;
    #region Interface
    
    public ISysCtrl SysCtrl { get; set; }
    public IModule Parent { get ; set; }
    public string SN { get; set; }

    public event ModuleDef.DataChangedFunc DataChanged;
    public event ModuleDef.ModuleStateFunc StateChanged;
    public List<IModule> GetChildren()
    {
        return null;
    }

    public DataStruct GetData(string key)
    {
        return null;
    }

    public List<ErrorCfg> GetErrorCfgs()
    {
        return new();
    }

    public List<MtdItem> GetMtdItems()
    {
        return new();
    }

    public ViewState GetMtdView()
    {
        return new();
    }

    public string GetName()
    {
        return "耗材板";
    }

    public ModuleState GetState()
    {
        return ModuleState.Init;
    }

    public string GetVersion()
    {
        return "V230814001";
    }

    public bool Init(string sysCfg, string usrCfg)
    {
        try
        {
            _sysCfg = sysCfg;
            dGUS2Equipment = new DGUS2Equipment();
            // An existing file replaces the whole default config, serial settings included.
            if (File.Exists(sysCfg))
            {
                dGUS2Equipment.dGUS2Cfg = mConfig.XmlRead<DGUS2Cfg>(sysCfg, false);
            }
            else
            {
                dGUS2Equipment.dGUS2Cfg.Consumables = new List<Consumable>();
                Enumerable.Range(0, 6).ToList().ForEach(c =>
                {
                    // Six defaults, Button_1 to Button_6, sit at 0x1100 to 0x1600 in steps of
                    // 0x100. Each Name is the decimal address text, for example "4352" for 0x1100.
                    dGUS2Equipment.dGUS2Cfg.Consumables.Add(new Consumable
                    {
                        ButtonName = $"Button_{c + 1}",
                        Alias = "------",
                        Address = (short)(0x1100 + c * 0x100),
                        Name = (0x1100 + c * 0x100).ToString(),
                        Value = -1
                    });
                });
                mConfig.XmlWrite(sysCfg, dGUS2Equipment.dGUS2Cfg, null);
            }
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e.Message + e.InnerException + e.StackTrace);
        }
        
        return false;
    }

    public void Save()
    {
        mConfig.XmlWrite(_sysCfg, dGUS2Equipment.dGUS2Cfg, null);
    }

    public void Run()
    {
        try
        {
            if (dGUS2Equipment != null)
            {
                // Run returns before the port is open, and exceptions thrown inside this task
                // never reach the catch below.
                Task.Run(() =>
                { 
                    // This must come before Initialization, because text sends encode with GBK and
                    // .NET Core provides GBK only after this registration.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    dGUS2Equipment.Initialization(); 
                    // Neither loop is awaited: each one returns at its first delay, and the two
                    // then run concurrently.
                    dGUS2Equipment.Update(); 
                    Reset();
                });
            }
        }
        catch (Exception e)
        {
            Log.Error(e.Message + e.InnerException + e.StackTrace);
        }
    }
    #endregion

    /// <summary>
    /// Polls each slot's button through SysCtrl.GetData once a second. A value above 0 on three
    /// consecutive polls triggers a reset, and any poll at 0 or below clears the count.
    /// </summary>
    private async Task Reset()
    {
        while (true)
        {
            try
            {
                dGUS2Equipment.dGUS2Cfg.Consumables.ForEach(c =>
                {
                    var dataStruct = SysCtrl.GetData(c.ButtonName);
                    if (dataStruct.Value > 0)
                    {
                        c.ButtonCount+=1;
                        // If no panel lists the slot's Name, nothing is reset and ButtonCount
                        // stays at 3 or more, so every later pressed poll retries.
                        if (c.ButtonCount >= 3)
                        {
                            Log.Info($"{dataStruct.Name} 触发了重置次数");
                            var consumableService = ConsumableManager.GetInstance();
                            if (consumableService.Panels.Any(x => x.Items.Contains(c.Name)))
                            {
                                var consumableItem = consumableService.GetConsumableItem(c.Name);

                                Log.Info($"{consumableItem.Name}:{consumableItem.Value}");
    
                                // The stored consumable is set to 0 and the slot's Value to -1, so
                                // Update's next pass counts 0 as a rise and redraws.
                                consumableItem.Value = 0;
                                consumableService.SetConsumableItem( consumableItem );
                                c.Value = -1;
                                Log.Info( $"{consumableItem.Name}:重置成功");
                                c.ButtonCount = 0;
                                SetPosID(consumableItem);
                            }
                        }
                    }
                    else
                    {
                        c.ButtonCount = 0;
                    }
                });
            }
            catch (Exception e)
            {
                // An exception, such as GetData returning null, skips the remaining slots until
                // the next second.
                Log.Error(e);
            }
            await Task.Delay(1000);
        }
        
    }

    /// <summary>
    /// First blanks every slot that holds this consumable's name: the name is cleared, dashes are
    /// shown, all cells are set to 0, and the config is saved. An id then selects the slot: 1 maps
    /// to 0x1100 and 6 to 0x1600. An id of 0 or less, or one with no slot, leaves the consumable
    /// unassigned and returns false.
    /// </summary>
    public bool SetPosID(ConsumableItem consumableItem, int id)
    {
        try
        {
            dGUS2Equipment.dGUS2Cfg.Consumables.ForEach(x => 
            {
                if(x.Name == consumableItem.Name)
                {
                    x.Name = string.Empty;
                    x.Value = -1;
                    x.Alias = "------";
                    dGUS2Equipment.Send((short)(x.Address+80), x.Alias);
                    dGUS2Equipment.Send(x.Address, 20, 0);
                }
            });
            Save();
            if(id > 0)
            {
                var item = dGUS2Equipment.dGUS2Cfg.Consumables.FirstOrDefault(x => x.Address == (id - 1) * (0x100) + 0x1100);
                if(item != null)
                {
                    item.Name = consumableItem.Name;
                    item.Value = -1;
                    item.Alias = consumableItem.AbbrName;
                    Save();
                    // This returns UpdatePos's result, so it is false when no panel lists the
                    // consumable, although the new assignment is already saved.
                    return dGUS2Equipment.UpdatePos(item);
                }
            }
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
        return false;

    }

    /// <summary>
    /// Refreshes the slot that already holds this consumable's name, using its AbbrName and current
    /// value; returns false when no slot holds it.
    /// </summary>
    public bool SetPosID(ConsumableItem consumableItem)
    {
        try
        {
            var item = dGUS2Equipment.dGUS2Cfg.Consumables.FirstOrDefault(x => x.Name == consumableItem.Name);
            if (item != null)
            {
                item.Value = -1;
                item.Alias = consumableItem.AbbrName;
                return dGUS2Equipment.UpdatePos(item);
            }
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
        return false;
    }

    public bool SetDataRange(string key, double Min, double Max)
    {
        return false;
    }

    public void SetModules(List<IModule> modules)
    {
    }

    public bool SetMtdValue(MtdValue value)
    {
        return false;
    }

    public void SetRunState(RUNState state)
    {
    }
}
