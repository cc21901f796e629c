using System;
using System.Threading;
using E84ApiNet;

namespace E84Example
{
    /// <summary>
    /// 示例：连接 E84 模块，在仿真模式下先送片（Load）再取片（Unload）
    /// 用法：E84Example 地址 [端口]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string pIP = args.Length > 0 ? args[0] : "127.0.0.1";
            // int.Parse throws if the second argument is not a number, so a bad port ends the
            // program with an exception rather than exit code 1.
            int nPort = args.Length > 1 ? int.Parse(args[1]) : 502;
            // Auto-reset means each WaitOne consumes one Set, so the LoadComplate signal is used
            // up before Unload starts waiting for its own completion.
            AutoResetEvent pDone = new AutoResetEvent(false);
            bool bError = false;

            E84Api pE84 = new E84Api();
            CResult pR = pE84.Init(pIP, nPort);
            Console.WriteLine("Init: " + (pR.bSuccess ? "成功" : pR.ToString()));
            if (!pR.bSuccess)
            {
                return 1;
            }

            pE84.SetLoadUnloadStatusCallback((pHandle, nState) =>
            {
                Console.WriteLine("状态: " + nState);
                if (nState == E84_STATUS.LoadComplate || nState == E84_STATUS.UnloadComplate)
                {
                    pDone.Set();
                }
            });
            pE84.SetTransferIOCallback((pHandle, pI, pO) =>
            {
                Console.WriteLine("IO: VALID={0} TR_REQ={1} BUSY={2} COMPT={3} L_REQ={4} U_REQ={5} READY={6} HO_AVBL={7} ES={8}",
                    pI.bVALID, pI.bTR_REQ, pI.bBUSY, pI.bCOMPT, pO.bL_REQ, pO.bU_REQ, pO.bREADY, pO.bHO_AVBL, pO.bES);
            });
            pE84.SetLoadPortErrorLightCallback((pHandle, bLighting) =>
            {
                Console.WriteLine("错误灯: " + bLighting);
                if (bLighting)
                {
                    // bError is set before Set, so the main thread sees it as soon as WaitOne
                    // returns.
                    bError = true;
                    pDone.Set();
                }
            });

            // Array initializers evaluate every element before the loop checks any result, so all
            // three calls run even if an earlier one fails.
            CResult[] pSteps =
            {
                pE84.SetSimulationMode(true),
                pE84.AccessModeChange(E84_ACCESS_MODE.Auto),
                pE84.ShowTimingDiagram(true)
            };
            foreach (CResult pStep in pSteps)
            {
                if (!pStep.bSuccess)
                {
                    Console.WriteLine(pStep.ToString());
                    return 1;
                }
            }

            foreach (Func<CResult> pJob in new Func<CResult>[] { pE84.Load, pE84.Unload })
            {
                pR = pJob();
                if (!pR.bSuccess)
                {
                    Console.WriteLine(pR.ToString());
                    return 1;
                }
                // Waits at most 30000 ms. A wake caused by the error light still fails the job
                // because bError is checked after the wait.
                if (!pDone.WaitOne(30000) || bError)
                {
                    Console.WriteLine(pJob.Method.Name + " 未完成");
                    return 1;
                }
            }

            E84_LOAD_UNLOAD_STATE nState;
            pE84.GetLoadUnloadState(out nState);
            Console.WriteLine("最终状态: " + nState);
            return 0;
        }
    }
}
