using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using E84Interface;

namespace E84ApiNet
{
    //以下是枚举
    /// <summary>
    /// 运行状态
    /// </summary>
    public enum E84_STATUS
    {
        /// <summary>
        /// 加载腔体有晶圆
        /// </summary>
        LoadComplate = 1,
        /// <summary>
        /// 加载腔体无晶圆
        /// </summary>
        UnloadComplate = 2,
        /// <summary>
        /// 加载信号交互开始
        /// </summary>
        LoadSignalTransferStart = 3,
        /// <summary>
        /// 卸载信号交互开始
        /// </summary>
        UnloadSignalTransferStart = 4,
        /// <summary>
        /// 开始加载（就是开始送片）
        /// </summary>
        LoadMoveStart = 5,
        /// <summary>
        /// 开始卸载（就是开始取片）
        /// </summary>
        UnloadMoveStart = 6,
        /// <summary>
        /// 加载完成（就是送片完成）
        /// </summary>
        LoadMoveFinish = 7,
        /// <summary>
        /// 卸载完成（就是取片完成）
        /// </summary>
        UnloadMoveFinish = 8,
        /// <summary>
        /// 进入等待就绪信号
        /// </summary>
        IntoWaitReadySignal = 20
    }

    /// <summary>
    /// 加载卸载状态
    /// </summary>
    public enum E84_LOAD_UNLOAD_STATE
    {
        /// <summary>
        /// 错误
        /// </summary>
        Error = 0,
        /// <summary>
        /// 空闲
        /// </summary>
        Idle = 1,
        /// <summary>
        /// 正在加载
        /// </summary>
        Load = 2,
        /// <summary>
        /// 正在卸载
        /// </summary>
        Unload = 3
    }


    /// <summary>
    /// 存取模式
    /// </summary>
    public enum E84_ACCESS_MODE
    {
        /// <summary>
        /// 手动
        /// </summary>
        Manual = 0,
        /// <summary>
        /// 自动
        /// </summary>
        Auto = 1
    }


    //以下是回调函数委托声明

    /// <summary>
    /// 加载卸载状态回调
    /// </summary>
    /// <param name="pHandle"></param>
    /// <param name="nState"></param>
    public delegate void OnE84LoadUnloadStatusCallback(E84Api pHandle, E84_STATUS nState);
    /// <summary>
    /// Load Port设置错误灯回调
    /// </summary>
    /// <param name="pHandle"></param>
    /// <param name="bLighting"></param>
    public delegate void OnE84LoadPortErrorLightCallback(E84Api pHandle, bool bLighting);
    /// <summary>
    /// Load Port设置是否有晶圆回调
    /// </summary>
    /// <param name="pHandle"></param>
    /// <returns></returns>
    public delegate bool OnE84LoadPortIsHaveCarrierCallback(E84Api pHandle);
    /// <summary>
    /// Load Port设置是否急停回调
    /// </summary>
    /// <param name="pHandle"></param>
    /// <returns></returns>
    public delegate bool OnE84LoadPortEmergencyStopCallback(E84Api pHandle);
    /// <summary>
    /// Load Port等待就绪信号回调
    /// </summary>
    /// <param name="pHandle"></param>
    /// <returns></returns>
    public delegate bool OnE84LoadPortWaitReadyCallback(E84Api pHandle);
    /// <summary>
    /// Transfer信号交互状态回调，只是用于读取信号，不能用于改变信号
    /// </summary>
    /// <param name="pHandle"></param>
    /// <param name="nInput"></param>
    /// <param name="nOutput"></param>
    public delegate void OnE84TransferIOCallback(E84Api pHandle, E84_IO_INPUT nInput, E84_IO_OUTPUT nOutput);

    /// <summary>
    /// E84 输出接口
    /// </summary>
    public class E84_IO_OUTPUT
    {
        /// <summary>
        /// Load request
        /// </summary>
        public bool bL_REQ = false;
        /// <summary>
        /// Unload request
        /// </summary>
        public bool bU_REQ = false;
        /// <summary>
        /// EQ(load port) ready for load/unload(transfer) initialization
        /// </summary>
        public bool bREADY = false;
        /// <summary>
        /// Docking correct and able to transfer
        /// </summary>
        public bool bHO_AVBL = false;
        /// <summary>
        /// Emergeny stop has activated in EQ or manipulator
        /// </summary>
        public bool bES = false;
        /// <summary>
        /// EQ Receive access permission from AMHS
        /// </summary>
        public bool bVA = false;
        /// <summary>
        ///  Choose valid load port
        /// </summary>
        public bool bVS_0 = false;
        /// <summary>
        ///  Choose valid load port
        /// </summary>
        public bool bVS_1 = false;
    }

    /// <summary>
    /// E84 输入接口
    /// </summary>
    public class E84_IO_INPUT
    {
        /// <summary>
        /// Load/unload(transfer) station has carrier ready for handshake	
        /// </summary>
        public bool bVALID = false;
        /// <summary>
        ///  Size of the FOUP
        /// </summary>
        public bool bCS_0 = false;
        /// <summary>
        ///  Size of the FOUP
        /// </summary>
        public bool bCS_1 = false;
        /// <summary>
        /// Request the OHT to cancel the transfer	
        /// </summary>
        public bool bTR_REQ = false;
        /// <summary>
        /// Reading/writing carrier ID in process	
        /// </summary>
        public bool bBUSY = false;
        /// <summary>
        /// E84 Handshake Complete
        /// </summary>
        public bool bCOMPT = false;
        /// <summary>
        /// Normal continuous mode
        /// </summary>
        public bool bCONT = false;
        /// <summary>
        /// OHT Receive access permission from EQ
        /// </summary>
        public bool bAM_AVBL = false;
    }

    /// <summary>
    /// E84 API 接口
    /// </summary>
    public class E84Api
    {
        /// <summary>
        /// 构造
        /// </summary>
        public E84Api()
        {
            // 创建这个 E84 对象
            m_pE84 = CInterface.NORDATOR_E84Create(true);

            // Registering gives this instance its key and puts a strong reference in the singleton
            // map, so the object stays reachable while the entry exists. DeleteObject removes the
            // entry.
            long key = ConnectMapManage.Instance().AddObject(this);
            // The map key, not a real pointer, becomes the native client value; every callback
            // proc reads it back with NORDATOR_E84GetClient to look this instance up. It is set
            // before the callbacks below are registered, so a callback fired right after
            // registration can already resolve this instance.
            SetClient((IntPtr)key);

            //设置是否有晶圆函数的回调
            CInterface.NORDATOR_E84SetLoadPortIsHaveCarrierCallback(m_pE84, m_pE84LoadPortIsHaveCarrierCallback);
            //设置传输IO信号的回调
            CInterface.NORDATOR_E84SetTransferIOCallback(m_pE84, m_pE84TransferIOCallback);
            //设置信号塔是否点亮的回调
            CInterface.NORDATOR_E84SetLoadPortErrorLightCallback(m_pE84, m_pE84LoadPortErrorLightCallback);
            //设置运行状态的回调
            CInterface.NORDATOR_E84SetStatusNotifyCallback(m_pE84, m_pE84StatusNotifyCallback);
            //设置急停回调
            CInterface.NORDATOR_E84SetLoadPortEmergencyStopCallback(m_pE84, m_pE84LoadPortEmergencyStopCallback);
            //设置等待就绪回调
            CInterface.NORDATOR_E84SetLoadPortWaitReadyCallback(m_pE84, m_pE84LoadPortWaitReadyCallback);
        }

        /// <summary>
        /// 析构
        /// </summary>
        ~E84Api()
        {
            // 销毁这个 E84 对象
            CInterface.NORDATOR_E84Release(m_pE84);
        }

        #region 调用函数


        /// <summary>
        /// 连接 E84  模块，同步
        /// </summary>
        /// <param name="pIP"></param>
        /// <param name="nPort"></param>
        /// <returns></returns>
        public CResult Init(string pIP, int nPort = 502)
        {
            CResult pR = null;
            // Only Init catches exceptions here, so a failure of the P/Invoke itself, such as a
            // missing ControlModule library or entry point, comes back as a result with code 1.
            // The other methods let such exceptions reach the caller.
            try
            {
                CResultByC pRC = new CResultByC();
                // pIP is marshalled as an ANSI string, the DllImport default. The call returns
                // only after the native side has filled pRC.
                CInterface.NORDATOR_E84Init(m_pE84, pIP, nPort, out pRC);
                pR = new CResult(pRC);
            }
            catch (System.Exception ex)
            {
                // The exception detail is dropped; the caller sees only code 1 and this fixed
                // text.
                pR = new CResult(1, "E84Api::Init抛出异常");
            }
            return pR;
        }

        /// <summary>
        /// 设置 TP1 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTP1(int nTimeMs)
        {
            // The TP, TA and TD setters pass the value through unchanged, with no range check
            // here, so zero or negative times reach the native module as given.
            CInterface.NORDATOR_E84SetTP1(m_pE84, nTimeMs);
        }

        /// <summary>
        /// 设置 TP2 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTP2(int nTimeMs)
        {
            CInterface.NORDATOR_E84SetTP2(m_pE84, nTimeMs);
        }

        /// <summary>
        /// 设置 TP3 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTP3(int nTimeMs)
        {
            CInterface.NORDATOR_E84SetTP3(m_pE84, nTimeMs);
        }

        /// <summary>
        /// 设置 TP4 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTP4(int nTimeMs)
        {
            CInterface.NORDATOR_E84SetTP4(m_pE84, nTimeMs);
        }

        /// <summary>
        /// 设置 TP5 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTP5(int nTimeMs)
        {
            CInterface.NORDATOR_E84SetTP5(m_pE84, nTimeMs);
        }

        /// <summary>
        /// 设置 TP6 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTP6(int nTimeMs)
        {
            CInterface.NORDATOR_E84SetTP6(m_pE84, nTimeMs);
        }

        /// <summary>
        /// 设置 TA1 的时间，单位是毫秒（默认1000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTA1(int nTimeMs)
        {
            CInterface.NORDATOR_E84SetTA1(m_pE84, nTimeMs);
        }

        /// <summary>
        /// 设置 TA2 的时间，单位是毫秒（默认1000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTA2(int nTimeMs)
        {
            CInterface.NORDATOR_E84SetTA2(m_pE84, nTimeMs);
        }
        /// <summary>
        /// 设置 TA3 的时间，单位是毫秒（默认1000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTA3(int nTimeMs)
        {
            CInterface.NORDATOR_E84SetTA3(m_pE84, nTimeMs);
        }

        /// <summary>
        /// 设置 TD0 的时间，单位是毫秒（默认10000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTD0(int nTimeMs)
        {
            CInterface.NORDATOR_E84SetTD0(m_pE84, nTimeMs);
        }

        /// <summary>
        /// 设置 TD1 的时间，单位是毫秒（默认5000）
        /// </summary>
        /// <param name="nTimeMs"></param>
        public void SetTD1(int nTimeMs)
        {
            CInterface.NORDATOR_E84SetTD1(m_pE84, nTimeMs);
        }

        /// <summary>
        /// 启动一个送片过程，异步
        /// </summary>
        /// <returns></returns>
        public CResult Load()
        {
            // new CResultByC() has a null pText. The out marshaling hands back the native struct
            // with its 200-byte array filled in, and CResult reads that copy.
            CResultByC pRC = new CResultByC();
            CInterface.NORDATOR_E84Load(m_pE84, out pRC);
            return new CResult(pRC);
        }

        /// <summary>
        /// 启动一个取片过程，异步
        /// </summary>
        /// <returns></returns>
        public CResult Unload()
        {
            CResultByC pRC = new CResultByC();
            // A failure comes back as a CResult with bSuccess false and the native code and text;
            // no exception is thrown.
            CInterface.NORDATOR_E84Unload(m_pE84, out pRC);
            return new CResult(pRC);
        }

        /// <summary>
        /// 停止送片/取片过程（如果当前是在运行的话）
        /// </summary>
        /// <returns></returns>
        public CResult StopLoadOrUnload()
        {
            CResultByC pRC = new CResultByC();
            CInterface.NORDATOR_E84StopLoadOrUnload(m_pE84, out pRC);
            return new CResult(pRC);
        }

        /// <summary>
        /// 改变模式，仅限空闲状态
        /// </summary>
        /// <param name="nMode"></param>
        /// <returns></returns>
        public CResult AccessModeChange(E84_ACCESS_MODE nMode)
        {
            CResultByC pRC = new CResultByC();
            // The enum is sent as its integer value: Manual is 0 and Auto is 1.
            CInterface.NORDATOR_E84AccessModeChange(m_pE84, (int)nMode, out pRC);
            return new CResult(pRC);
        }

        /// <summary>
        /// 取送片/取片状态
        /// </summary>
        /// <returns></returns>
        public CResult GetLoadUnloadState(out E84_LOAD_UNLOAD_STATE nState)
        {
            // nInt starts at 0, so if the native call leaves it unwritten the state reads as
            // Error.
            int nInt = 0;
            CResultByC pRC = new CResultByC();
            CInterface.NORDATOR_E84GetLoadUnloadState(m_pE84, ref nInt, out pRC);
            // The cast does not check range; a native value outside 0..3 becomes an undefined
            // E84_LOAD_UNLOAD_STATE rather than an error. nState is assigned even when the result
            // reports failure, so check bSuccess before trusting it.
            nState = (E84_LOAD_UNLOAD_STATE)nInt;
            return new CResult(pRC);
        }

        /// <summary>
        /// 获取模式
        /// </summary>
        /// <returns></returns>
        public CResult GetAccessMode(out E84_ACCESS_MODE nMode)
        {
            // As in GetLoadUnloadState, an unwritten value reads as Manual, and values other than
            // 0 or 1 pass through the cast unchecked.
            int nInt = 0;
            CResultByC pRC = new CResultByC();
            CInterface.NORDATOR_E84GetAccessMode(m_pE84, ref nInt, out pRC);
            nMode = (E84_ACCESS_MODE)nInt;
            return new CResult(pRC);
        }

        /// <summary>
        /// 是否需要等待就绪信号，默认all false.
        /// </summary>
        /// <param name="bNeedWait"></param>
        public CResult SetNeedWaitReadySignal(bool bNeedWait)
        {
            CResultByC pRC = new CResultByC();
            // bool is marshalled as a 4-byte Win32 BOOL by default, so the native parameter has to
            // be 4 bytes wide.
            CInterface.NORDATOR_E84SetNeedWaitReadySignal(m_pE84, bNeedWait, out pRC);
            return new CResult(pRC);
        }

        /// <summary>
        /// 设置是否有晶圆的模式
        /// 0:软件控制 1:感应器
        /// </summary>
        /// <param name="nMode"></param>
        public void SetHaveCarrierSignalMode(int nMode)
        {
            // nMode is passed unchecked; the summary gives a meaning only for 0 and 1.
            CInterface.NORDATOR_E84SetHaveCarrierSignalMode(m_pE84, nMode);
        }

        /// <summary>
        /// 急停信号模式
        /// 0:手动 1:感应器
        ///  在实际的AMHS系统中，每个Load Port有单独的设备急停信号，总系统的急停信号独立
        ///  这种情况下，设备急停请选择感应器模式，系统的急停请选择手动模式
        ///  当任意一个感应器有效都会显示为急停
        /// </summary>
        /// <param name="nMode"></param>
        public void SetEmergencyStopSignalMode(int nMode)
        {
            CInterface.NORDATOR_E84SetEmergencyStopSignalMode(m_pE84, nMode);
        }

        /// <summary>
        /// 是否需要等待就绪信号，默认all false.
        /// </summary>
        /// <param name="bNeedWait"></param>
        public CResult GetNeedWaitReadySignal(out bool bNeedWait)
        {
            // bState stays false if the native call does not write it. The ref bool is marshalled
            // as a 4-byte BOOL.
            bool bState = false;
            CResultByC pRC = new CResultByC();
            CInterface.NORDATOR_E84GetNeedWaitReadySignal(m_pE84, ref bState, out pRC);
            bNeedWait = bState;
            return new CResult(pRC);
        }


        /// <summary>
        /// 设置进入仿真模式, 不予实际AMHS进行E84交互，自动应答,同时光闸保持常置位状态.
        /// 自动对片状态下，必须接上OHT光截传感器。
        /// </summary>
        /// <param name="bSimulationMode"></param>
        public CResult SetSimulationMode(bool bSimulationMode)
        {
            CResultByC pRC = new CResultByC();
            CInterface.NORDATOR_E84SetSimulationMode(m_pE84, bSimulationMode, out pRC);
            return new CResult(pRC);
        }


        /// <summary>
        /// 设置弱指针，系统不持有 pClient
        /// </summary>
        /// <param name="pClient"></param>
        public void SetClient(IntPtr pClient)
        {
            // The constructor stores the map key here. Overwriting it from outside breaks the
            // lookup that every callback proc depends on, and their events are then dropped.
            CInterface.NORDATOR_E84SetClient(m_pE84, pClient);
        }

        /// <summary>
        /// 获取客户对象
        /// </summary>
        /// <returns></returns>
        public IntPtr GetClient()
        {
            // Returns the map key set in the constructor, wrapped in an IntPtr.
            return CInterface.NORDATOR_E84GetClient(m_pE84);
        }

        /// <summary>
        /// 设置 加载卸载的状态改变的回调。
        /// </summary>
        /// <param name="pCallback"></param>
        public void SetLoadUnloadStatusCallback(OnE84LoadUnloadStatusCallback pCallback)
        {
            // The procs read this field on every native callback, so a replacement takes effect on
            // the next event, and null turns dispatch off. The native registration itself never
            // changes.
            m_pLoadUnloadStatusCallback = pCallback;
        }

        /// <summary>
        /// Load Port设置错误灯回调
        /// </summary>
        /// <param name="pCallback"></param>
        public void SetLoadPortErrorLightCallback(OnE84LoadPortErrorLightCallback pCallback)
        {
            m_pErrorLightCallback = pCallback;
        }

        /// <summary>
        /// Load Port设置是否有晶圆回调
        /// </summary>
        /// <param name="pCallback"></param>
        public void SetLoadPortIsHaveCarrierCallback(OnE84LoadPortIsHaveCarrierCallback pCallback)
        {
            // While this is null, native carrier-presence queries receive true.
            m_pIsHaveCarrierCallback = pCallback;
        }

        /// <summary>
        /// Load Port设置是否急停回调
        /// </summary>
        /// <param name="pCallback"></param>
        public void SetLoadPortEmergencyStopCallback(OnE84LoadPortEmergencyStopCallback pCallback)
        {
            // While this is null, native emergency-stop queries receive true.
            m_pLoadPortEmergencyStopCallback = pCallback;
        }

        /// <summary>
        /// Load Port等待就绪信号回调
        /// </summary>
        /// <param name="pCallback"></param>
        public void SetLoadPortWaitReadyCallback(OnE84LoadPortWaitReadyCallback pCallback)
        {
            // While this is null, native wait-ready queries receive true.
            m_pLoadPortWaitReadyCallback = pCallback;
        }

        /// <summary>
        ///  Transfer信号交互状态回调，只是用于读取信号，不能用于改变信号
        /// </summary>
        /// <param name="pCallback"></param>
        public void SetTransferIOCallback(OnE84TransferIOCallback pCallback)
        {
            // The handler gets newly built input and output objects; writing to them does not
            // reach the native side.
            m_pTransferIOCallback = pCallback;
        }

        /// <summary>
        /// 是否显示时间图
        /// </summary>
        /// <param name="bShow"></param>
        public CResult ShowTimingDiagram(bool bShow)
        {
            CResultByC pRC = new CResultByC();
            CInterface.NORDATOR_E84ShowTimingDiagram(m_pE84, bShow, out pRC);
            return new CResult(pRC);
        }
        #endregion


        #region 内部处理

        /// <summary>
        /// 状态事件分发
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nEvent"></param>
        static void OnE84StatusNotifyCallbackProc(IntPtr pHandle, int nEvent)
        {
            // The try stops any exception, including one thrown by the user handler, from
            // unwinding into the native caller. Such exceptions are silently dropped.
            try
            {
                // pHandle is the native E84 handle, not the client; the key has to be fetched from
                // it.
                IntPtr pClient = CInterface.NORDATOR_E84GetClient(pHandle);
                int key = (int)pClient;
                E84Api pE84Api = ConnectMapManage.Instance().GetObject(key);
                // If no instance is registered under the key or no handler is set, the event is
                // dropped.
                if (pE84Api == null || pE84Api.m_pLoadUnloadStatusCallback == null)
                {
                    return;
                }
                // nEvent is cast without a range check, so a value that is not a declared
                // E84_STATUS member reaches the handler as an undefined enum value.
                pE84Api.m_pLoadUnloadStatusCallback.Invoke(pE84Api, (E84_STATUS)nEvent);
            }
            catch (System.Exception ex)
            {
            }
        }
        static void OnE84LoadPortErrorLightCallbackProc(IntPtr pHandle, bool bLighting)
        {
            try
            {
                IntPtr pClient = CInterface.NORDATOR_E84GetClient(pHandle);
                int key = (int)pClient;
                E84Api pE84Api = ConnectMapManage.Instance().GetObject(key);
                if (pE84Api == null || pE84Api.m_pErrorLightCallback == null)
                {
                    return;
                }
                pE84Api.m_pErrorLightCallback.Invoke(pE84Api, bLighting);
            }
            catch (System.Exception ex)
            {
            }
        }
        static bool OnE84LoadPortIsHaveCarrierCallbackProc(IntPtr pHandle)
        {
            // In the bool procs, a missing instance, a missing handler or an exception from the
            // handler all make the native side receive true.
            try
            {
                IntPtr pClient = CInterface.NORDATOR_E84GetClient(pHandle);
                int key = (int)pClient;
                E84Api pE84Api = ConnectMapManage.Instance().GetObject(key);
                if (pE84Api == null || pE84Api.m_pIsHaveCarrierCallback == null)
                {
                    return true;
                }
                // The handler's answer goes straight back to the native module.
                return pE84Api.m_pIsHaveCarrierCallback.Invoke(pE84Api);
            }
            catch (System.Exception ex)
            {
            }
            return true;
        }
        static void OnE84TransferIOCallbackProc(IntPtr pHandle, int nInput, int nOutput)
        {
            try
            {
                IntPtr pClient = CInterface.NORDATOR_E84GetClient(pHandle);
                int key = (int)pClient;
                E84Api pE84Api = ConnectMapManage.Instance().GetObject(key);
                if (pE84Api == null || pE84Api.m_pTransferIOCallback == null)
                {
                    return;
                }

                // Fresh objects are built on each call, so a handler may keep them without later
                // events changing their values.
                E84_IO_INPUT pI = new E84_IO_INPUT();
                E84_IO_OUTPUT pO = new E84_IO_OUTPUT();

                // Input bits: 0 VALID, 1 CS_0, 2 CS_1, 3 AM_AVBL, 4 TR_REQ, 5 BUSY, 6 COMPT, 7
                // CONT. AM_AVBL is bit 3 even though it is assigned last. Shift binds tighter than
                // &, so each test is (nInput >> n) & 1, and bits above 7 are ignored. Example:
                // nInput 0x21 sets only VALID and BUSY.
                pI.bVALID = ((nInput >> 0 & 0x1) == 0x1);
                pI.bCS_0 = ((nInput >> 1 & 0x1) == 0x1);
                pI.bCS_1 = ((nInput >> 2 & 0x1) == 0x1);
                pI.bTR_REQ = ((nInput >> 4 & 0x1) == 0x1);
                pI.bBUSY = ((nInput >> 5 & 0x1) == 0x1);
                pI.bCOMPT = ((nInput >> 6 & 0x1) == 0x1);
                pI.bCONT = ((nInput >> 7 & 0x1) == 0x1);
                pI.bAM_AVBL = ((nInput >> 3 & 0x1) == 0x1);

                // Output bits: 0 L_REQ, 1 U_REQ, 2 VA, 3 READY, 4 VS_0, 5 VS_1, 6 HO_AVBL, 7 ES.
                // Example: nOutput 0x09 sets only L_REQ and READY.
                pO.bL_REQ = ((nOutput >> 0 & 0x1) == 0x1);
                pO.bU_REQ = ((nOutput >> 1 & 0x1) == 0x1);
                pO.bVA = ((nOutput >> 2 & 0x1) == 0x1);
                pO.bREADY = ((nOutput >> 3 & 0x1) == 0x1);

                pO.bVS_0 = ((nOutput >> 4 & 0x1) == 0x1);
                pO.bVS_1 = ((nOutput >> 5 & 0x1) == 0x1);
                pO.bHO_AVBL = ((nOutput >> 6 & 0x1) == 0x1);
                pO.bES = ((nOutput >> 7 & 0x1) == 0x1);

                pE84Api.m_pTransferIOCallback.Invoke(pE84Api, pI, pO);
            }
            catch (System.Exception ex)
            {
            }
        }
        static bool OnE84LoadPortEmergencyStopCallbackProc(IntPtr pHandle)
        {
            try
            {
                IntPtr pClient = CInterface.NORDATOR_E84GetClient(pHandle);
                int key = (int)pClient;
                E84Api pE84Api = ConnectMapManage.Instance().GetObject(key);
                if (pE84Api == null || pE84Api.m_pLoadPortEmergencyStopCallback == null)
                {
                    return true;
                }
                return pE84Api.m_pLoadPortEmergencyStopCallback.Invoke(pE84Api);
            }
            catch (System.Exception ex)
            {
            }
            return true;
        }
        static bool OnE84LoadPortWaitReadyCallbackProc(IntPtr pHandle)
        {
            try
            {
                IntPtr pClient = CInterface.NORDATOR_E84GetClient(pHandle);
                int key = (int)pClient;
                E84Api pE84Api = ConnectMapManage.Instance().GetObject(key);
                if (pE84Api == null || pE84Api.m_pLoadPortWaitReadyCallback == null)
                {
                    return true;
                }
                return pE84Api.m_pLoadPortWaitReadyCallback.Invoke(pE84Api);
            }
            catch (System.Exception ex)
            {
            }
            return true;
        }
        #endregion

        /// <summary>
        /// This is set once in the constructor, passed to every native call and released by the
        /// finalizer.
        /// </summary>
        private IntPtr m_pE84 = IntPtr.Zero;
        private OnE84LoadUnloadStatusCallback m_pLoadUnloadStatusCallback = null;
        private OnE84LoadPortErrorLightCallback m_pErrorLightCallback = null;
        private OnE84LoadPortIsHaveCarrierCallback m_pIsHaveCarrierCallback = null;
        private OnE84TransferIOCallback m_pTransferIOCallback = null;
        private OnE84LoadPortEmergencyStopCallback m_pLoadPortEmergencyStopCallback = null;
        private OnE84LoadPortWaitReadyCallback m_pLoadPortWaitReadyCallback = null;

        /// <summary>
        /// These delegates are handed to native code as function pointers. Holding them in instance
        /// fields keeps the garbage collector from reclaiming them while this object lives. As
        /// field initializers they exist before the constructor body registers them. They wrap
        /// static methods, so they hold no reference back to this instance.
        /// </summary>
        NORDATOR_E84StatusNotifyCallback m_pE84StatusNotifyCallback = new NORDATOR_E84StatusNotifyCallback(OnE84StatusNotifyCallbackProc);
        NORDATOR_E84LoadPortErrorLightCallback m_pE84LoadPortErrorLightCallback = new NORDATOR_E84LoadPortErrorLightCallback(OnE84LoadPortErrorLightCallbackProc);
        NORDATOR_E84LoadPortIsHaveCarrierCallback m_pE84LoadPortIsHaveCarrierCallback = new NORDATOR_E84LoadPortIsHaveCarrierCallback(OnE84LoadPortIsHaveCarrierCallbackProc);
        NORDATOR_E84LoadPortEmergencyStopCallback m_pE84LoadPortEmergencyStopCallback = new NORDATOR_E84LoadPortEmergencyStopCallback(OnE84LoadPortEmergencyStopCallbackProc);
        NORDATOR_E84LoadPortWaitReadyCallback m_pE84LoadPortWaitReadyCallback = new NORDATOR_E84LoadPortWaitReadyCallback(OnE84LoadPortWaitReadyCallbackProc);
        NORDATOR_E84TransferIOCallback m_pE84TransferIOCallback = new NORDATOR_E84TransferIOCallback(OnE84TransferIOCallbackProc);
    }
}

#region C++接口部分
namespace E84Interface
{
    /// <summary>
    /// 直接对应 C 的结果
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CResultByC
    {
        /// <summary>
        /// 结果代码
        /// </summary>
        public int nCode;
        /// <summary>
        /// 结果描述长度
        /// </summary>
        public int nTextSize;
        /// <summary>
        /// 结果描述内容
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200, ArraySubType = UnmanagedType.U1)]
        public byte[] pText;
    }

    // 状态通知回调类型
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void NORDATOR_E84StatusNotifyCallback(IntPtr pHandle, int nEvent);

    // 错误灯回调类型
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void NORDATOR_E84LoadPortErrorLightCallback(IntPtr pHandle, bool bLighting);

    // 是否有晶圆回调类型
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate bool NORDATOR_E84LoadPortIsHaveCarrierCallback(IntPtr pHandle);

    // 急停回调类型
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate bool NORDATOR_E84LoadPortEmergencyStopCallback(IntPtr pHandle);

    // 等待就绪信号回调类型
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate bool NORDATOR_E84LoadPortWaitReadyCallback(IntPtr pHandle);

    // Transfer信号交互状态回调类型
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void NORDATOR_E84TransferIOCallback(IntPtr pHandle, int nInput, int nOutput);
}

namespace E84Interface
{
    /// <summary>
    /// 直接映射 C 接口到 C# 
    /// </summary>
    class CInterface
    {
        // 创建一个新的 E84
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr NORDATOR_E84Create(bool bPassive);

        /// <summary>
        /// Called from the finalizer, so it runs on the finalizer thread.
        /// </summary>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84Release(IntPtr pHandle);

        // 通讯初始化
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84Init(IntPtr pHandle, String pServerAddr, int nPort, out CResultByC pRC);
        /// <summary>
        /// 设置 TP1 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTP1(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 设置 TP2 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTP2(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 设置 TP3 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTP3(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 设置 TP4 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTP4(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 设置 TP5 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTP5(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 设置 TP6 的时间，单位是毫秒（默认2000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTP6(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 设置 TA1 的时间，单位是毫秒（默认1000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTA1(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 设置 TA2 的时间，单位是毫秒（默认1000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTA2(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 设置 TA3 的时间，单位是毫秒（默认1000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTA3(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 设置 TD0 的时间，单位是毫秒（默认10000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTD0(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 设置 TD1 的时间，单位是毫秒（默认5000）
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nTimeMs"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTD1(IntPtr pHandle, int nTimeMs);
        /// <summary>
        /// 启动一个送片过程，异步
        /// </summary>
        /// <param name="pHandle"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84Load(IntPtr pHandle, out CResultByC pRC);

        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84Unload(IntPtr pHandle, out CResultByC pRC);
        /// <summary>
        /// 停止送片/取片过程（如果当前是在运行的话）
        /// </summary>
        /// <param name="pHandle"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84StopLoadOrUnload(IntPtr pHandle, out CResultByC pRC);
        /// <summary>
        /// 改变模式，仅限空闲状态
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nMode"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84AccessModeChange(IntPtr pHandle, int nMode, out CResultByC pRC);

        /// <summary>
        /// 是否需要等待就绪信号，默认all false.
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="bNeedWait"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetNeedWaitReadySignal(IntPtr pHandle, bool bNeedWait, out CResultByC pRC);
        /// <summary>
        /// 设置是否有晶圆的模式
        /// 0:软件控制 1:感应器
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nMode"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetHaveCarrierSignalMode(IntPtr pHandle, int nMode);
        /// <summary>
        /// 急停信号模式 
        /// 0:手动 1:感应器
        ///  在实际的AMHS系统中，每个Load Port有单独的设备急停信号，总系统的急停信号独立
        ///  这种情况下，设备急停请选择感应器模式，系统的急停请选择手动模式
        ///  当任意一个感应器有效都会显示为急停
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nMode"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetEmergencyStopSignalMode(IntPtr pHandle, int nMode);
        /// <summary>
        /// 取送片/取片状态
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nState"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84GetLoadUnloadState(IntPtr pHandle, ref int nState, out CResultByC pRC);
        /// <summary>
        /// 获取模式
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="nMode"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84GetAccessMode(IntPtr pHandle, ref int nMode, out CResultByC pRC);

        /// <summary>
        /// 是否需要等待就绪信号，默认all false.
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="bNeedWait"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84GetNeedWaitReadySignal(IntPtr pHandle, ref bool bNeedWait, out CResultByC pRC);


        /// <summary>
        /// 设置是否仿真模式, 不予实际AMHS进行E84交互，自动应答,同时光闸保持常置位状态.
        /// 自动对片状态下，必须接上OHT光截传感器。
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="bSimulationMode"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetSimulationMode(IntPtr pHandle, bool bSimulationMode, out CResultByC pRC);
        /// <summary>
        /// 设置 Client 的值，只保存不使用
        /// </summary>
        /// <param name="pClient"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetClient(IntPtr pHandle, IntPtr pClient);
        /// <summary>
        /// 获取 Client 的值，只保存不使用
        /// </summary>
        /// <returns>pClient</returns>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr NORDATOR_E84GetClient(IntPtr pHandle);
        /// <summary>
        /// 设置 加载卸载的状态改变的回调。
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="pLoadCallback"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetStatusNotifyCallback(IntPtr pHandle, NORDATOR_E84StatusNotifyCallback pLoadCallback);
        /// <summary>
        /// 设置错误灯的回调，只是用于指示灯，不能用于改变信号
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="pCallback"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetLoadPortErrorLightCallback(IntPtr pHandle, NORDATOR_E84LoadPortErrorLightCallback pCallback);
        /// <summary>
        /// 设置是否有晶圆信号的回调，只是用于判断，不能用于改变信号
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="pCallback"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetLoadPortIsHaveCarrierCallback(IntPtr pHandle, NORDATOR_E84LoadPortIsHaveCarrierCallback pCallback);
        /// <summary>
        /// 设置急停的回调，只是用于判断，不能用于改变信号
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="pCallback"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetLoadPortEmergencyStopCallback(IntPtr pHandle, NORDATOR_E84LoadPortEmergencyStopCallback pCallback);
        /// <summary>
        /// 设置等待就绪信号回调，只是用于判断，不能用于改变信号
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="pCallback"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetLoadPortWaitReadyCallback(IntPtr pHandle, NORDATOR_E84LoadPortWaitReadyCallback pCallback);
        /// <summary>
        /// 设置Transfer信号交互状态的回调，只是用于读取信号，不能用于改变信号
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="pCallback"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84SetTransferIOCallback(IntPtr pHandle, NORDATOR_E84TransferIOCallback pCallback);
        /// <summary>
        /// 是否显示时间图
        /// </summary>
        /// <param name="pHandle"></param>
        /// <param name="bShow"></param>
        [DllImport("ControlModule", CallingConvention = CallingConvention.StdCall)]
        public static extern void NORDATOR_E84ShowTimingDiagram(IntPtr pHandle, bool bShow, out CResultByC pRC);
    }
}
#endregion
