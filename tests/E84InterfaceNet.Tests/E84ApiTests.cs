/*
 * xUnit tests that drive E84Api on loopback, both in simulation and with no AMHS answering. Port
 * wraps one API, appends every callback into lists while holding a lock on itself, and pulses
 * waiters. Its query callbacks count how often they are asked and return answers the tests change
 * through Answer. Each test starts Load or Unload, blocks in WaitFor until the recorded callbacks
 * meet a condition, then asserts on the status order, the state at each status, the IO strings and
 * the error light. The test sets TP1 and TP3 short to force errors quickly, or sets TA2 and TP3
 * long to keep a wait open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using E84ApiNet;
using Xunit;

namespace E84InterfaceNet.Tests
{
    /// <summary>
    /// 一个 E84Api 及其回调的记录，回调到来时唤醒等待者
    /// </summary>
    class Port
    {
        public E84Api pApi = new E84Api();
        public List<E84_STATUS> pStatus = new List<E84_STATUS>();
        /// <summary>
        /// Filled in step with pStatus, so index i holds the state read when status i arrived.
        /// </summary>
        public List<E84_LOAD_UNLOAD_STATE> pStateAtStatus = new List<E84_LOAD_UNLOAD_STATE>();
        public List<bool> pLights = new List<bool>();
        /// <summary>
        /// Each entry is the names of the input signals and the output signals joined by "|", for
        /// example "VALID CS_0 TR_REQ BUSY|L_REQ READY HO_AVBL". A bare "|" means no signal is on.
        /// </summary>
        public List<string> pIO = new List<string>();
        /// <summary>
        /// Once set, it stays true, so any callback that passes another API's handle marks this
        /// port for good.
        /// </summary>
        public bool bForeign = false;
        /// <summary>
        /// The answers below are returned by the query callbacks and are changed under the lock
        /// through Answer.
        /// </summary>
        public bool bReady = false;
        public bool bCarrier = true;
        public bool bEmergency = false;
        public int nAsked = 0;

        /// <summary>
        /// Callbacks are registered before Init. With bInit false the API is left uninitialized, so
        /// a test can check which calls are refused before Init.
        /// </summary>
        public Port(bool bInit = true, bool bSimulation = true)
        {
            pApi.SetLoadUnloadStatusCallback((pHandle, nState) =>
            {
                E84_LOAD_UNLOAD_STATE nLoadUnload;
                // The state is read outside the lock, then stored together with the status in one
                // locked step.
                pHandle.GetLoadUnloadState(out nLoadUnload);
                Record(pHandle, () => { pStatus.Add(nState); pStateAtStatus.Add(nLoadUnload); });
            });
            pApi.SetLoadPortErrorLightCallback((pHandle, bLighting) => Record(pHandle, () => pLights.Add(bLighting)));
            pApi.SetTransferIOCallback((pHandle, pI, pO) => Record(pHandle, () => pIO.Add(Names(pI) + "|" + Names(pO))));
            pApi.SetLoadPortWaitReadyCallback(pHandle => Ask(pHandle, () => bReady));
            pApi.SetLoadPortIsHaveCarrierCallback(pHandle => Ask(pHandle, () => bCarrier));
            pApi.SetLoadPortEmergencyStopCallback(pHandle => Ask(pHandle, () => bEmergency));
            if (bInit)
            {
                Assert.True(pApi.Init("127.0.0.1").bSuccess);
                Assert.True(pApi.SetSimulationMode(bSimulation).bSuccess);
                Assert.True(pApi.AccessModeChange(E84_ACCESS_MODE.Auto).bSuccess);
            }
        }

        static string Names(object pSignals)
        {
            // Lists the public fields whose value is true, dropping each name's first character,
            // so bVALID becomes "VALID". Every field must be a bool or the cast throws.
            return string.Join(" ", pSignals.GetType().GetFields().Where(f => (bool)f.GetValue(pSignals)).Select(f => f.Name.Substring(1)));
        }

        void Record(E84Api pHandle, Action pAdd)
        {
            // The same lock guards Answer and WaitFor. PulseAll wakes any WaitFor so it can
            // recheck its condition.
            lock (this)
            {
                bForeign |= (pHandle != pApi);
                pAdd();
                Monitor.PulseAll(this);
            }
        }

        bool Ask(E84Api pHandle, Func<bool> pAnswer)
        {
            bool bAnswer = false;
            // The answer is read inside the lock, so a change made through Answer is seen either
            // entirely or not at all.
            Record(pHandle, () => { nAsked++; bAnswer = pAnswer(); });
            return bAnswer;
        }

        /// <summary>
        /// 在锁内改变应答
        /// </summary>
        public void Answer(Action pChange)
        {
            lock (this)
            {
                pChange();
            }
        }

        /// <summary>
        /// 等待回调使条件成立，超时即失败
        /// </summary>
        public void WaitFor(Func<bool> pDone)
        {
            // Monitor.Wait releases the lock for up to 200 ms, so the condition is rechecked even
            // without a pulse. After 20 s the assert throws and fails the test.
            DateTime tEnd = DateTime.Now.AddSeconds(20);
            lock (this)
            {
                while (!pDone())
                {
                    Assert.True(DateTime.Now < tEnd, "等待回调超时");
                    Monitor.Wait(this, TimeSpan.FromMilliseconds(200));
                }
            }
        }

        public void WaitForStatus(E84_STATUS nState)
        {
            WaitFor(() => pStatus.Contains(nState));
        }

        public E84_LOAD_UNLOAD_STATE State()
        {
            E84_LOAD_UNLOAD_STATE nState;
            Assert.True(pApi.GetLoadUnloadState(out nState).bSuccess);
            return nState;
        }
    }

    public class E84ApiTests
    {
        [Fact]
        public void InitAcceptsIPv4AndNamesTheCodeOfABadAddress()
        {
            E84Api pApi = new E84Api();
            // A successful Init formats as an empty string.
            Assert.Equal("", pApi.Init("127.0.0.1", 502).ToString());
            CResult pR = pApi.Init("no.such.address");
            Assert.False(pR.bSuccess);
            // A failure text begins with the error prefix carrying nCode, and string interpolation
            // gives the same text as ToString.
            Assert.StartsWith("错误，代码：" + pR.nCode + "，描述：", pR.ToString());
            Assert.Equal(pR.ToString(), $"{pR}");
            Assert.NotEqual(0, pR.nCode);
        }

        [Fact]
        public void LoadIsRefusedBeforeInitAndInManualMode()
        {
            Port pPort = new Port(false);
            E84_ACCESS_MODE nMode;
            // Changing the access mode is accepted before Init, but Load is not.
            Assert.True(pPort.pApi.AccessModeChange(E84_ACCESS_MODE.Auto).bSuccess);
            Assert.False(pPort.pApi.Load().bSuccess);
            Assert.True(pPort.pApi.Init("127.0.0.1").bSuccess);
            Assert.True(pPort.pApi.AccessModeChange(E84_ACCESS_MODE.Manual).bSuccess);
            Assert.True(pPort.pApi.GetAccessMode(out nMode).bSuccess);
            Assert.Equal(E84_ACCESS_MODE.Manual, nMode);
            Assert.False(pPort.pApi.Load().bSuccess);
            Assert.False(pPort.pApi.Unload().bSuccess);
            // 2 is not a defined access mode, so the change is refused.
            Assert.False(pPort.pApi.AccessModeChange((E84_ACCESS_MODE)2).bSuccess);
            Assert.True(pPort.pApi.AccessModeChange(E84_ACCESS_MODE.Auto).bSuccess);
            pPort.pApi.GetAccessMode(out nMode);
            Assert.Equal(E84_ACCESS_MODE.Auto, nMode);
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Idle, pPort.State());
            // Refused jobs raise no status callbacks.
            Assert.Empty(pPort.pStatus);
        }

        [Fact]
        public void SimulatedLoadThenUnloadRunTheHandshakeToComplete()
        {
            Port pPort = new Port();
            Assert.True(pPort.pApi.ShowTimingDiagram(true).bSuccess);
            Assert.True(pPort.pApi.Load().bSuccess);
            pPort.WaitForStatus(E84_STATUS.LoadComplate);
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Idle, pPort.State());
            Assert.True(pPort.pApi.Unload().bSuccess);
            pPort.WaitForStatus(E84_STATUS.UnloadComplate);
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Idle, pPort.State());

            // Each simulated job reports four statuses: signal transfer start, move start, move
            // finish, complete.
            Assert.Equal(new[]
            {
                E84_STATUS.LoadSignalTransferStart, E84_STATUS.LoadMoveStart, E84_STATUS.LoadMoveFinish, E84_STATUS.LoadComplate,
                E84_STATUS.UnloadSignalTransferStart, E84_STATUS.UnloadMoveStart, E84_STATUS.UnloadMoveFinish, E84_STATUS.UnloadComplate
            }, pPort.pStatus);
            // The state is Load or Unload throughout a job and is already Idle when Complate is
            // reported.
            Assert.Equal(new[]
            {
                E84_LOAD_UNLOAD_STATE.Load, E84_LOAD_UNLOAD_STATE.Load, E84_LOAD_UNLOAD_STATE.Load, E84_LOAD_UNLOAD_STATE.Idle,
                E84_LOAD_UNLOAD_STATE.Unload, E84_LOAD_UNLOAD_STATE.Unload, E84_LOAD_UNLOAD_STATE.Unload, E84_LOAD_UNLOAD_STATE.Idle
            }, pPort.pStateAtStatus);
            Assert.Contains("VALID CS_0 TR_REQ BUSY|L_REQ READY HO_AVBL", pPort.pIO);
            Assert.Contains("VALID CS_0 COMPT|READY HO_AVBL", pPort.pIO);
            Assert.Contains("VALID CS_0 TR_REQ BUSY|U_REQ READY HO_AVBL", pPort.pIO);
            // After the handshake only HO_AVBL stays on.
            Assert.Equal("|HO_AVBL", pPort.pIO.Last());
            Assert.Empty(pPort.pLights);
        }

        [Fact]
        public void LoadWithoutAnAmhsFailsAfterTP1AndStopClearsTheError()
        {
            // Without simulation no AMHS raises VALID, so with TP1 set to 200 ms the handshake
            // lights the error.
            Port pPort = new Port(true, false);
            pPort.pApi.SetTP1(200);
            Assert.True(pPort.pApi.Load().bSuccess);
            pPort.WaitFor(() => pPort.pLights.Count == 1);
            Assert.True(pPort.pLights[0]);
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Error, pPort.State());
            Assert.Equal(new[] { E84_STATUS.LoadSignalTransferStart }, pPort.pStatus);
            // Load is refused while the state is Error.
            Assert.False(pPort.pApi.Load().bSuccess);

            Assert.True(pPort.pApi.StopLoadOrUnload().bSuccess);
            // Stop turns the light off, which the callback records as false.
            Assert.Equal(new[] { true, false }, pPort.pLights);
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Idle, pPort.State());
        }

        [Fact]
        public void StopEndsARunningHandshakeThatRefusesModeChanges()
        {
            Port pPort = new Port(true, false);
            Assert.True(pPort.pApi.StopLoadOrUnload().bSuccess);
            Assert.True(pPort.pApi.Load().bSuccess);
            // "|HO_AVBL" shows the handshake is up and waiting for the AMHS.
            pPort.WaitFor(() => pPort.pIO.Contains("|HO_AVBL"));
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Load, pPort.State());
            Assert.False(pPort.pApi.AccessModeChange(E84_ACCESS_MODE.Manual).bSuccess);
            Assert.False(pPort.pApi.Unload().bSuccess);

            Assert.True(pPort.pApi.StopLoadOrUnload().bSuccess);
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Idle, pPort.State());
            // Stop clears every signal.
            Assert.Equal("|", pPort.pIO.Last());
            pPort.pApi.SetSimulationMode(true);
            Assert.True(pPort.pApi.Load().bSuccess);
            pPort.WaitForStatus(E84_STATUS.LoadComplate);
            // The first LoadSignalTransferStart comes from the stopped run, and the other four
            // come from the simulated run.
            Assert.Equal(new[]
            {
                E84_STATUS.LoadSignalTransferStart,
                E84_STATUS.LoadSignalTransferStart, E84_STATUS.LoadMoveStart, E84_STATUS.LoadMoveFinish, E84_STATUS.LoadComplate
            }, pPort.pStatus);
            Assert.Empty(pPort.pLights);
            Assert.True(pPort.pApi.AccessModeChange(E84_ACCESS_MODE.Manual).bSuccess);
        }

        [Fact]
        public void TwoApisEachGetOnlyTheirOwnCallbacks()
        {
            Port pFirst = new Port();
            Port pSecond = new Port(true, false);
            pSecond.pApi.SetTP1(300);
            Assert.True(pFirst.pApi.Load().bSuccess);
            Assert.True(pSecond.pApi.Unload().bSuccess);
            pFirst.WaitForStatus(E84_STATUS.LoadComplate);
            pSecond.WaitFor(() => pSecond.pLights.Count == 1);

            Assert.Equal(4, pFirst.pStatus.Count);
            Assert.Empty(pFirst.pLights);
            Assert.Equal(new[] { E84_STATUS.UnloadSignalTransferStart }, pSecond.pStatus);
            // Each port saw only its own handle even with two jobs running at once.
            Assert.False(pFirst.bForeign || pSecond.bForeign);
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Idle, pFirst.State());
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Error, pSecond.State());
        }

        [Fact]
        public void LoadHoldsInWaitReadyUntilTheCallbackAnswersTrue()
        {
            Port pPort = new Port();
            bool bNeedWait;
            pPort.pApi.GetNeedWaitReadySignal(out bNeedWait);
            Assert.False(bNeedWait);
            Assert.True(pPort.pApi.SetNeedWaitReadySignal(true).bSuccess);
            Assert.True(pPort.pApi.GetNeedWaitReadySignal(out bNeedWait).bSuccess);
            Assert.True(bNeedWait);
            // A long TA2 keeps the wait-ready phase from timing out while the test holds it.
            pPort.pApi.SetTA2(20000);

            Assert.True(pPort.pApi.Load().bSuccess);
            pPort.WaitForStatus(E84_STATUS.IntoWaitReadySignal);
            // Three or more asks show that the API keeps polling the wait-ready callback while the
            // answer is false.
            pPort.WaitFor(() => pPort.nAsked >= 3);
            pPort.Answer(() =>
            {
                Assert.Equal(new[] { E84_STATUS.LoadSignalTransferStart, E84_STATUS.IntoWaitReadySignal }, pPort.pStatus);
                // READY is not raised while the ready answer is false.
                Assert.DoesNotContain(pPort.pIO, s => s.Contains("READY"));
                pPort.bReady = true;
            });
            pPort.WaitForStatus(E84_STATUS.LoadComplate);
            Assert.Equal(E84_STATUS.LoadMoveStart, pPort.pStatus[2]);
        }

        [Fact]
        public void HaveCarrierMode0AsksTheCallbackAndFailsAfterTP3()
        {
            Port pPort = new Port();
            // Mode 0 takes the carrier state from the callback, and a long TP3 keeps the move open
            // while the carrier is reported present.
            pPort.pApi.SetHaveCarrierSignalMode(0);
            pPort.pApi.SetTP3(20000);
            Assert.True(pPort.pApi.Unload().bSuccess);
            pPort.WaitForStatus(E84_STATUS.UnloadMoveStart);
            pPort.WaitFor(() => pPort.nAsked >= 3);
            pPort.Answer(() =>
            {
                Assert.DoesNotContain(E84_STATUS.UnloadMoveFinish, pPort.pStatus);
                pPort.bCarrier = false;
            });
            pPort.WaitForStatus(E84_STATUS.UnloadComplate);

            pPort.Answer(() => pPort.bCarrier = true);
            // With the carrier left present, TP3 expires after 200 ms and the unload ends in
            // Error.
            pPort.pApi.SetTP3(200);
            Assert.True(pPort.pApi.Unload().bSuccess);
            pPort.WaitFor(() => pPort.pLights.Count == 1);
            Assert.True(pPort.pLights[0]);
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Error, pPort.State());
            Assert.Equal(E84_STATUS.UnloadMoveStart, pPort.pStatus.Last());
        }

        [Fact]
        public void EmergencyStopMode0FailsTheLoadWithES()
        {
            Port pPort = new Port();
            // Mode 0 asks the emergency-stop callback. A true answer fails the load before the
            // move and leaves ES as the last output.
            pPort.pApi.SetEmergencyStopSignalMode(0);
            pPort.Answer(() => pPort.bEmergency = true);
            Assert.True(pPort.pApi.Load().bSuccess);
            pPort.WaitFor(() => pPort.pLights.Count == 1);
            Assert.Equal(E84_LOAD_UNLOAD_STATE.Error, pPort.State());
            Assert.EndsWith("ES", pPort.pIO.Last());
            Assert.DoesNotContain(E84_STATUS.LoadMoveStart, pPort.pStatus);
        }
    }
}
