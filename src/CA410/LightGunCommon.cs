/*
 * Provides the single light-gun view model for the UI: the lists of gun models and refresh rates,
 * the active gun command, and bindable connection state. Choosing a gun through SelectlightGun, or
 * running ResetLightGun, starts CreateLightGun on a worker thread, which closes another connected
 * gun, swaps in the requested gun's singleton, initialises it if needed and, on a fresh
 * connection, selects the 60 Hz entry. Selecting a rate runs SwitchHz on the active gun and then
 * reports the chosen item through ReturnChangeHz. Connection loss reported by a gun comes back
 * through LightGunStatus, Disconnect closes whatever gun is active, and Isfinish marks whether a
 * connect attempt is still running.
 */
using Common.ImageQuality.Enum;
using Common.Params;
using Common.Public.Extentions;
using Common.Public.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LangStrResource;
using LightGun;
using Nova.SampleFrameWork.Utilities;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using ProtocalLibComomon;

namespace CA410
{
    public class LightGunCommon : ViewModelBase
    {
        /// <summary>
        /// The active gun; CreateLightGun replaces it, while CloseightGun and SwitchHz act on
        /// whatever it currently holds.
        /// </summary>
        public  ILightGunCommand LightGunCommand = null;
        private static object syncRoot = new object();

        private static LightGunCommon instance;

        /// <summary>
        /// Double-checked locking: the unlocked test skips the lock once the instance exists, and
        /// the second test inside the lock keeps two threads that both saw null from each creating
        /// one.
        /// </summary>
        public static LightGunCommon Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new LightGunCommon();
                        }
                    }
                }
                return instance;
            }
        }

       


        private ObservableCollection<KeyAndValue> lightGunItemSource;

        private LightGunCommon()
        {          
            // Value holds the LightGunEnum that SelectlightGun casts back and passes to
            // CreateLightGun; in the rate list below Value is an integer, and key 6 (60) is the
            // entry selected after a fresh connection.
            LightGunItemSource = new ObservableCollection<KeyAndValue>()
            {
                new KeyAndValue() {Key=1,Value=LightGunEnum.CA410,DispalyName=LightGunEnum.CA410.Description()},
                new KeyAndValue() {Key=2,Value=LightGunEnum.CS150,DispalyName=LightGunEnum.CS150.Description()},
                    new KeyAndValue() {Key=3,Value=LightGunEnum.CS2000,DispalyName=LightGunEnum.CS2000.Description()},
                     new KeyAndValue() {Key=4,Value=LightGunEnum.PR740,DispalyName=LightGunEnum.PR740.Description()}



            };

            //默认值
            SwitchHz_Itemsource = new ObservableCollection<KeyAndValue>()
            {
                new KeyAndValue() { Key = 1, Value = 24, DispalyName = "24Hz"},
                new KeyAndValue() { Key = 2, Value =  25, DispalyName = "25Hz"},
                new KeyAndValue() { Key = 3, Value =  30, DispalyName = "30Hz"},
                new KeyAndValue() { Key = 4, Value =48, DispalyName = "48Hz"},
                new KeyAndValue() { Key = 5, Value = 50, DispalyName = "50Hz"},
                new KeyAndValue() { Key = 6, Value =  60, DispalyName = "60Hz"},
                new KeyAndValue() { Key = 7, Value =  72, DispalyName = "72Hz"},
                new KeyAndValue() { Key = 8, Value = 75, DispalyName = "75Hz"},
                new KeyAndValue() { Key = 9, Value =  90, DispalyName = "90Hz"},
                new KeyAndValue() { Key = 10, Value = 96, DispalyName = "96Hz"},
                new KeyAndValue() { Key = 11, Value = 100, DispalyName = "100Hz"},
                new KeyAndValue() { Key = 12, Value = 120, DispalyName = "120Hz"},
                new KeyAndValue() { Key = 13, Value = 144, DispalyName = "144Hz"},
                new KeyAndValue() { Key = 14, Value = 240, DispalyName = "240Hz"},
                 new KeyAndValue() { Key = 15, Value = 360, DispalyName = "360Hz"}// 当前支持的Hz

            };
            // Status texts are looked up in the current language when they are set, so on a
            // language switch the text is blanked rather than left in the old language.
            ConstValue.SwitchLanguage += () => { LightStatusText = ""; };
        }



        /// <summary>
        /// 创建对应光枪
        /// </summary>
        /// <param name="lightGunEmun"></param>
        /// <param name="isConnection"></param>
        /// <returns></returns>
        public bool CreateLightGun(LightGunEnum lightGunEmun, Action<bool> isConnection)
        {
            try
            {
           
                // Each supported model follows the same steps: if another model's command is
                // active and connected it is closed first, and a failed Close returns false with
                // the old command kept; then the requested model's singleton becomes active and is
                // initialised if not yet connected. Konica, Spyder and any unlisted value return
                // false.
                switch (lightGunEmun)
                {
                    case LightGunEnum.Konica:
                        return false;
                    case LightGunEnum.CA410:
                        if (LightGunCommand == null)
                            LightGunCommand = CA410Common.Instance;
                        else
                        {
                            if (!(LightGunCommand is CA410Common))
                            {
                                var temp = LightGunCommand as ILingtGunable;
                                if (temp != null && temp.IsConnected)
                                {
                                    if (temp.Close() == false)
                                        return false;
                                }
                                LightGunCommand = CA410Common.Instance;
                            }
                        }
                        var light = LightGunCommand as ILingtGunable;
                        if (light != null && !light.IsConnected)
                        {
                            // On success the caller's callback is attached and the 60 Hz entry is
                            // selected, which through the SelectSwitchHz setter calls SwitchHz(60)
                            // when IsShowLightGunSwitchHz is set.
                            if (light.Init())
                            {
                                light.IsConnectedAction = isConnection;
                                SelectSwitchHz = SwitchHz_Itemsource.FirstOrDefault(x => x.Key == 6);
                                return true;
                            }
                        }
                        // Reached when Init failed or the gun was already connected; an already
                        // connected gun returns true without Init and keeps its earlier callback.
                        return light.IsConnected;
                    case LightGunEnum.Spyder:
                        return false;
                    case LightGunEnum.CS150:
                        if (LightGunCommand == null)
                            LightGunCommand = CS150Common.Instance;
                        else
                        {
                            if (!(LightGunCommand is CS150Common))
                            {
                                var temp = LightGunCommand as ILingtGunable;
                                if (temp != null && temp.IsConnected)
                                {
                                    if (temp.Close() == false)
                                        return false;
                                }
                                LightGunCommand = CS150Common.Instance;
                            }
                        }
                        var light1 = LightGunCommand as ILingtGunable;
                        if (light1 != null && !light1.IsConnected)
                        {
                            // Same steps as the CA410 case; for CS150Common, Init connects and
                            // sets SERVO sync at 60.
                            if (light1.Init())
                            {
                                light1.IsConnectedAction = isConnection;
                                SelectSwitchHz = SwitchHz_Itemsource.FirstOrDefault(x => x.Key == 6);
                                return true;
                            }
                        }
                        return light1.IsConnected;
                    case LightGunEnum.CS2000:
                        if (LightGunCommand == null)
                            LightGunCommand = CS2000Common.Instance;
                        else
                        {
                            if (!(LightGunCommand is CS2000Common))
                            {
                                var temp = LightGunCommand as ILingtGunable;
                                if (temp != null && temp.IsConnected)
                                {
                                    if (temp.Close() == false)
                                        return false;
                                }
                                LightGunCommand = CS2000Common.Instance;
                            }
                        }
                        var light2 = LightGunCommand as ILingtGunable;
                        if (light2 != null && !light2.IsConnected)
                        {
                            if (light2.Init())
                            {
                                light2.IsConnectedAction = isConnection;
                                SelectSwitchHz = SwitchHz_Itemsource.FirstOrDefault(x => x.Key == 6);
                                return true;
                            }
                        }
                        return light2.IsConnected;
                    case LightGunEnum.PR740:
                        if (LightGunCommand == null)
                            LightGunCommand = PR740Common.Instance;
                        else
                        {
                            if (!(LightGunCommand is PR740Common))
                            {
                                var temp = LightGunCommand as ILingtGunable;
                                if (temp != null && temp.IsConnected)
                                {
                                    if (temp.Close() == false)
                                        return false;
                                }
                                LightGunCommand = PR740Common.Instance;
                            }
                        }
                        var light3 = LightGunCommand as ILingtGunable;
                        if (light3 != null && !light3.IsConnected)
                        {
                            if (light3.Init())
                            {
                                light3.IsConnectedAction = isConnection;
                                SelectSwitchHz = SwitchHz_Itemsource.FirstOrDefault(x => x.Key == 6);
                                return true;
                            }
                        }
                        return light3.IsConnected;
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from Init or Close, is reported only as a failed
                // connection.
                return false;
            }
      
        }

        /// <summary>
        /// 断开光枪
        /// </summary>
        /// <param name="lightGunEmun"></param>
        /// <returns></returns>
        public bool CloseightGun(LightGunEnum lightGunEmun, Action<bool> isConnection)
        {

            try
            {
                // Acts on whatever gun LightGunCommand holds; neither argument is used. True only
                // when a connected gun closes, so false covers both nothing connected and a failed
                // Close.
                ILingtGunable light = null;
                if (LightGunCommand != null)
                {
                    light = LightGunCommand as ILingtGunable;
                    if (light.IsConnected)
                    {
                        if (light.Close())
                        {
                            return true;
                        }
                    }
                }       
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// 切换Hz
        /// </summary>
        /// <param name="Hz"></param>
        /// <returns></returns>
        public bool SwitchHz(float Hz)
        {
            try
            {
                ILingtGunable light = null;
                if (LightGunCommand != null)
                {
                    light = LightGunCommand as ILingtGunable;
                    if (light.IsConnected)
                    {
                        if (light.SwitchHz(Hz))
                        {
                            // When called from the SelectSwitchHz setter, the field is already
                            // assigned, so the callback receives the newly chosen item.
                            ReturnChangeHz?.Invoke(SelectSwitchHz);
                            return true;
                        }
                    }
                }       
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Set from CreateLightGun's result, cleared by LightGunStatus and by a successful
        /// Disconnect, and tested first by Disconnect.
        /// </summary>
        private bool connect=false;
        /// <summary>
        /// 是否连接
        /// </summary>
        public bool Connect
        {
            get { return connect; }
            set
            {
                connect = value;
                RaisePropertyChanged("Connect");
            }
        }

        /// <summary>
        /// Starts with the same disconnected text that Disconnect shows.
        /// </summary>
        private string lightStatusText = ModeBase.GetLangStrEx("未连接", "img_DisConnect2");
        public string LightStatusText
        {
            get { return lightStatusText; }
            set
            {
                lightStatusText = value; RaisePropertyChanged("LightStatusText");
            }


        }

        public ObservableCollection<KeyAndValue> LightGunItemSource
        {
            get { return lightGunItemSource; }
            set { lightGunItemSource = value; RaisePropertyChanged("LightGunItemSource"); }
        }

        /// <summary>
        /// Passed to the gun as IsConnectedAction; CS150Common calls it with false when a read
        /// fails, so Connect drops and the status asks for a reconnect. The text is the same
        /// whatever value arrives.
        /// </summary>
        private void LightGunStatus(bool lightStatus)
        {
            Connect = lightStatus;
            LightStatusText = ModeBase.GetLangStrEx("断开连接，请重连", "img_DisConnectedPlsReconnect");
        }

        private KeyAndValue selectlightGun;
        /// <summary>
        /// 选择的光枪类型
        /// </summary>
        public KeyAndValue SelectlightGun
        {
            get { return selectlightGun; }
            set
            {
                // The status text and Isfinish change at once and the selection notification is
                // raised before the connection finishes; the worker later sets Connect, the result
                // text and Isfinish back to true.
                LightStatusText = ModeBase.GetLangStrEx("正在连接，请稍后...", "img_ConnectingWait");
                Isfinish = false;
                selectlightGun = value;
                Task.Run(() =>
                {
                    bool res = Instance.CreateLightGun((LightGunEnum)value.Value, LightGunStatus);
                    // Set on this thread, as its own dispatcher's Invoke would under WPF (under Mono
                    // that Invoke never returns).
                    Connect = res;
                    if (Connect)
                        LightStatusText = ModeBase.GetLangStrEx("已连接", "img_Connected");
                    else
                        LightStatusText = ModeBase.GetLangStrEx("连接失败，请重连", "img_ConnFailedPlsReconn");
                    Isfinish = true;
                });
                RaisePropertyChanged("SelectlightGun");
            }
        }

        private ObservableCollection<KeyAndValue> switchHz_Itemsource;

        public ObservableCollection<KeyAndValue> SwitchHz_Itemsource
        {
            get { return switchHz_Itemsource; }
            set { switchHz_Itemsource = value; RaisePropertyChanged("SwitchHz_Itemsource"); }
        }

        private KeyAndValue selectSwitchHz;

        public KeyAndValue SelectSwitchHz
        {
            get { return selectSwitchHz; }
            set
            {
                // With the rate selector hidden the assignment is dropped entirely: no stored
                // value, no notification and no rate switch, so the 60 Hz selection in
                // CreateLightGun has no effect then.
                if (!ConstValue.Instance.IsShowLightGunSwitchHz)
                {
                }
                else
                {
                    selectSwitchHz = value;
                    if (value != null)
                    {
                        int tempValue;
                        // Value is boxed, so it is parsed from its text: 60 gives "60" and
                        // SwitchHz(60); a value whose text is not an integer is still stored and
                        // notified but switches nothing.
                        if (int.TryParse(value.Value.ToString(), out tempValue))
                            SwitchHz(tempValue);
                    }
                    RaisePropertyChanged("SelectSwitchHz");
                }
            }
        }


        /// <summary>
        /// Starts true; false while a connect started by SelectlightGun or ResetLightGun is
        /// running.
        /// </summary>
        private bool isfinish = true;

        /// <summary>
        /// 是否完成特定操作
        /// </summary>
        public bool Isfinish
        {
            get => isfinish;
            set
            {
                isfinish = value;
                RaisePropertyChanged("Isfinish");
            }
        }


        private RelayCommand resetLightGun;

        /// <summary>
        /// 重连光枪
        /// </summary>
        public RelayCommand ResetLightGun
        {
            get
            {
                if (resetLightGun == null)
                {
                    // Created once on first access and reused, so bindings always see the same
                    // command object.
                    resetLightGun = new RelayCommand(() =>
                    {
                        try
                        {
                            // Ignores a reconnect request while a previous connect is still
                            // running.
                            if (!Isfinish)
                                return;
                            if (SelectlightGun == null)
                            {

                                LightStatusText = ModeBase.GetLangStrEx("请选择要连接的光枪...", "img_SelectLinkConnGun");
                                return;
                            }
                            LightStatusText = ModeBase.GetLangStrEx("正在重连，请稍后...", "img_ReConnectingWait");
                            Isfinish = false;
                            // As in SelectlightGun, the reconnect runs on a worker thread, so the
                            // command returns at once.
                            Task.Run(() =>
                            {
                                // CreateLightGun skips Init for a gun that still reports
                                // connected, so a reconnect only re-initialises after IsConnected
                                // was cleared, e.g. by a failed CS150 read; otherwise it simply
                                // returns true.
                                bool res = Instance.CreateLightGun((LightGunEnum)SelectlightGun.Value, LightGunStatus);
                                Connect = res;
                                if (Connect)
                                    LightStatusText = ModeBase.GetLangStrEx("已连接", "img_Connected");
                                else
                                    LightStatusText = ModeBase.GetLangStrEx("连接失败，请重连", "img_ConnFailedPlsReconn");
                                Isfinish = true;
                            });
                            return;
                        }
                        catch (Exception)
                        {
                            // Restores Isfinish if something throws before the worker starts, so
                            // later reconnect requests are not ignored.
                            Isfinish = true;
                            return;
                        }
                    });
                }
                return resetLightGun;
            }
        }

        /// <summary>
        /// 切换光枪Hz返回选项
        /// </summary>
        public Action<KeyAndValue> ReturnChangeHz { get; set; }

        private RelayCommand closeLightGun;
        /// <summary>
        /// 断开已连接光枪
        /// </summary>
        public RelayCommand CloseLightGun
        {
            get
            {
                if (closeLightGun == null)
                {
                    closeLightGun = new RelayCommand(() =>
                    {
                        // Runs on the caller's thread, so a gun's Close, such as the CS150 delay
                        // before disconnecting, blocks the caller.
                        Disconnect();
                    });
                }
                return closeLightGun;
            }
        }


        /// <summary>
        /// 断开光枪连接
        /// </summary>
        public void Disconnect()
        {
            // Without a connection nothing is closed and only the status text is reset.
            if (!Connect)
            {
                LightStatusText = ModeBase.GetLangStrEx("未连接", "img_DisConnect2");
                return;
            }
            if (SelectlightGun == null)
            {
                LightStatusText = ModeBase.GetLangStrEx("请选择要断开的光枪...", "img_SelectDisConnGun");
                return;
            }
            LightStatusText = ModeBase.GetLangStrEx("正在断开，请稍后...", "img_DisConnectingWait");
            var res = Instance.CloseightGun((LightGunEnum)SelectlightGun.Value, LightGunStatus);
            // If the close fails, Connect stays true and the status keeps the disconnecting text.
            if (res)
            {
                LightStatusText = ModeBase.GetLangStrEx("未连接", "img_DisConnect2");
                Connect = false;
            }
        }
    }
}
