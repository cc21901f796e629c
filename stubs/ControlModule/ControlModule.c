/*
 * ControlModule stand-in.
 *
 * A plain replacement, written for this project, for the vendor's native E84
 * control module that E84InterfaceNet imports as "ControlModule" (class
 * CInterface in src/E84InterfaceNet/E84.cs). On real equipment that module
 * drives the load port's E84 I/O module and so hands carriers over with the
 * AMHS (OHT). No module, AMHS or network exists here: each E84 object keeps
 * its state in memory, Init opens no socket, and in simulation mode this file
 * plays the AMHS side of the handshake itself. Out of simulation mode no AMHS
 * ever answers, so a handshake fails after TP1.
 *
 * Built from source by ControlModule.targets: gcc -shared -fPIC ... -lpthread.
 */
#include <arpa/inet.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#pragma pack(push, 1)
typedef struct
{
    int nCode;
    int nTextSize;
    char pText[200];
} CResultByC;
#pragma pack(pop)

typedef void (*StatusNotifyCallback)(void *pHandle, int nEvent);
typedef void (*ErrorLightCallback)(void *pHandle, int bLighting);
typedef int (*AskCallback)(void *pHandle);
typedef void (*TransferIOCallback)(void *pHandle, int nInput, int nOutput);

enum { STATE_ERROR = 0, STATE_IDLE = 1, STATE_LOAD = 2, STATE_UNLOAD = 3 };
enum { IN_VALID = 1 << 0, IN_CS_0 = 1 << 1, IN_TR_REQ = 1 << 4, IN_BUSY = 1 << 5, IN_COMPT = 1 << 6 };
enum { OUT_L_REQ = 1 << 0, OUT_U_REQ = 1 << 1, OUT_READY = 1 << 3, OUT_HO_AVBL = 1 << 6, OUT_ES = 1 << 7 };
enum { TP1, TP2, TP3, TP4, TP5, TP6, TA1, TA2, TA3, TD0, TD1, TIME_COUNT };

static const char *s_pInputNames[8] = { "VALID", "CS_0", "CS_1", "AM_AVBL", "TR_REQ", "BUSY", "COMPT", "CONT" };
static const char *s_pOutputNames[8] = { "L_REQ", "U_REQ", "VA", "READY", "VS_0", "VS_1", "HO_AVBL", "ES" };

typedef struct
{
    pthread_mutex_t lock;
    pthread_cond_t exited;
    int pTimeMs[TIME_COUNT];
    int bConnected, nAccessMode, nState, bSimulation, bNeedWaitReady;
    int nHaveCarrierMode, nEmergencyStopMode, bShow, bCarrier;
    int nInput, nOutput;
    unsigned nRun;      /* the handshake that may still act; a stop or a new one moves it on */
    int nThreads;       /* handshake threads still alive */
    void *pClient;
    StatusNotifyCallback pStatus;
    ErrorLightCallback pErrorLight;
    AskCallback pIsHaveCarrier, pEmergencyStop, pWaitReady;
    TransferIOCallback pTransferIO;
} E84;

/* what one handshake took from its object when it started */
typedef struct
{
    E84 *p;
    unsigned nRun;
    int bLoad, bSimulation, bNeedWaitReady, nHaveCarrierMode, nEmergencyStopMode;
    int pTimeMs[TIME_COUNT];
} Run;

static __thread E84 *t_pSelf = NULL;

static void Ok(CResultByC *pRC)
{
    memset(pRC, 0, sizeof(*pRC));
}

static void Error(CResultByC *pRC, int nCode, const char *pFormat, ...)
{
    va_list args;
    memset(pRC, 0, sizeof(*pRC));
    pRC->nCode = nCode;
    va_start(args, pFormat);
    vsnprintf(pRC->pText, sizeof(pRC->pText), pFormat, args);
    va_end(args);
    pRC->nTextSize = (int)strlen(pRC->pText);
}

static long NowMs(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000L;
}

/* Reports the signals as they are now: the timing diagram line and the transfer-IO callback. */
static void Notify(E84 *p)
{
    pthread_mutex_lock(&p->lock);
    int nInput = p->nInput, nOutput = p->nOutput, bShow = p->bShow;
    TransferIOCallback pCallback = p->pTransferIO;
    pthread_mutex_unlock(&p->lock);
    if (bShow)
    {
        char pLine[160] = "E84 IN:";
        for (int i = 0; i < 8; i++)
        {
            if (nInput >> i & 1)
            {
                strcat(pLine, " ");
                strcat(pLine, s_pInputNames[i]);
            }
        }
        strcat(pLine, " | OUT:");
        for (int i = 0; i < 8; i++)
        {
            if (nOutput >> i & 1)
            {
                strcat(pLine, " ");
                strcat(pLine, s_pOutputNames[i]);
            }
        }
        printf("%s\n", pLine);
        fflush(stdout);
    }
    if (pCallback)
    {
        pCallback(p, nInput, nOutput);
    }
}

static int Live(Run *r)
{
    pthread_mutex_lock(&r->p->lock);
    int bLive = (r->p->nRun == r->nRun);
    pthread_mutex_unlock(&r->p->lock);
    return bLive;
}

/* The handshake fails: state Error, requests and READY off, the error light on. */
static int Fail(Run *r)
{
    E84 *p = r->p;
    pthread_mutex_lock(&p->lock);
    int bLive = (p->nRun == r->nRun);
    if (bLive)
    {
        p->nState = STATE_ERROR;
        p->nOutput &= ~(OUT_L_REQ | OUT_U_REQ | OUT_READY);
    }
    ErrorLightCallback pCallback = p->pErrorLight;
    pthread_mutex_unlock(&p->lock);
    if (bLive)
    {
        Notify(p);
        if (pCallback)
        {
            pCallback(p, 1);
        }
    }
    return 0;
}

/* Switches one signal; returns 0 when the handshake has been ended. */
static int Set(Run *r, int bInput, int nBit, int bOn)
{
    E84 *p = r->p;
    pthread_mutex_lock(&p->lock);
    int bLive = (p->nRun == r->nRun);
    int *pSignals = bInput ? &p->nInput : &p->nOutput;
    int nOld = *pSignals;
    if (bLive)
    {
        *pSignals = bOn ? (nOld | nBit) : (nOld & ~nBit);
        if (bInput && nBit == IN_BUSY && bOn)
        {
            p->bCarrier = r->bLoad;    /* the simulated AMHS puts the carrier down or takes it away */
        }
    }
    int bChanged = bLive && *pSignals != nOld;
    pthread_mutex_unlock(&p->lock);
    if (bChanged)
    {
        Notify(p);
    }
    return bLive;
}

/* One short step; in emergency-stop mode 0 the load port is asked whether it is stopped. */
static int Step(Run *r)
{
    usleep(10000);
    if (!Live(r))
    {
        return 0;
    }
    if (r->nEmergencyStopMode == 0)
    {
        pthread_mutex_lock(&r->p->lock);
        AskCallback pCallback = r->p->pEmergencyStop;
        pthread_mutex_unlock(&r->p->lock);
        if (pCallback && pCallback(r->p))
        {
            return Set(r, 0, OUT_ES, 1) && Fail(r);
        }
    }
    return 1;
}

/* One signal change a short step. */
static int Change(Run *r, int bInput, int nBit, int bOn)
{
    return Step(r) && Set(r, bInput, nBit, bOn);
}

static int Status(Run *r, int nEvent)
{
    pthread_mutex_lock(&r->p->lock);
    int bLive = (r->p->nRun == r->nRun);
    StatusNotifyCallback pCallback = r->p->pStatus;
    pthread_mutex_unlock(&r->p->lock);
    if (bLive && pCallback)
    {
        pCallback(r->p, nEvent);
    }
    return bLive;
}

static int HasTransferRequest(Run *r)
{
    pthread_mutex_lock(&r->p->lock);
    int bOn = (r->p->nInput & IN_TR_REQ) != 0;
    pthread_mutex_unlock(&r->p->lock);
    return bOn;
}

static int IsReady(Run *r)
{
    pthread_mutex_lock(&r->p->lock);
    AskCallback pCallback = r->p->pWaitReady;
    pthread_mutex_unlock(&r->p->lock);
    return pCallback == NULL || pCallback(r->p);
}

static int IsCarrierMoved(Run *r)
{
    pthread_mutex_lock(&r->p->lock);
    AskCallback pCallback = r->p->pIsHaveCarrier;
    int bHave = r->p->bCarrier;
    pthread_mutex_unlock(&r->p->lock);
    if (r->nHaveCarrierMode == 0)
    {
        bHave = pCallback == NULL || pCallback(r->p);
    }
    return (bHave != 0) == (r->bLoad != 0);
}

/* Waits a step at a time until pDone answers true; fails after nTimeMs. */
static int WaitFor(Run *r, int nTimeMs, int (*pDone)(Run *))
{
    long nStart = NowMs();
    while (!pDone(r))
    {
        if (NowMs() - nStart >= nTimeMs)
        {
            return Fail(r);
        }
        if (!Step(r))
        {
            return 0;
        }
    }
    return 1;
}

static int Finish(Run *r)
{
    pthread_mutex_lock(&r->p->lock);
    int bLive = (r->p->nRun == r->nRun);
    if (bLive)
    {
        r->p->nState = STATE_IDLE;
    }
    StatusNotifyCallback pCallback = r->p->pStatus;
    pthread_mutex_unlock(&r->p->lock);
    if (bLive && pCallback)
    {
        pCallback(r->p, r->bLoad ? 1 : 2);    /* sent even when a new handshake has already started */
    }
    return bLive;
}

static void *Handshake(void *pArg)
{
    Run *r = (Run *)pArg;
    E84 *p = r->p;
    int nRequest = r->bLoad ? OUT_L_REQ : OUT_U_REQ;
    t_pSelf = p;
    (void)(Status(r, r->bLoad ? 3 : 4)
        && Set(r, 0, OUT_HO_AVBL, 1)
        && (!r->bSimulation
            || (Change(r, 1, IN_CS_0, 1) && Change(r, 1, IN_VALID, 1)
                && Change(r, 0, nRequest, 1) && Change(r, 1, IN_TR_REQ, 1)))
        && WaitFor(r, r->pTimeMs[TP1], HasTransferRequest)
        && (!r->bNeedWaitReady || (Status(r, 20) && WaitFor(r, r->pTimeMs[TA2], IsReady)))
        && Change(r, 0, OUT_READY, 1)
        && Change(r, 1, IN_BUSY, 1)
        && Status(r, r->bLoad ? 5 : 6)
        && WaitFor(r, r->pTimeMs[TP3], IsCarrierMoved)
        && Change(r, 0, nRequest, 0)
        && Change(r, 1, IN_BUSY, 0) && Change(r, 1, IN_TR_REQ, 0) && Change(r, 1, IN_COMPT, 1)
        && Status(r, r->bLoad ? 7 : 8)
        && Change(r, 0, OUT_READY, 0)
        && Change(r, 1, IN_COMPT, 0) && Change(r, 1, IN_VALID, 0) && Change(r, 1, IN_CS_0, 0)
        && Finish(r));
    free(r);
    pthread_mutex_lock(&p->lock);
    p->nThreads--;
    pthread_cond_broadcast(&p->exited);
    pthread_mutex_unlock(&p->lock);
    return NULL;
}

/* Ends the running handshake and waits for its thread, unless it is that thread that asks. Holds the lock. */
static void EndRun(E84 *p)
{
    p->nRun++;
    while (p->nThreads > 0 && t_pSelf != p)
    {
        pthread_cond_wait(&p->exited, &p->lock);
    }
}

void *NORDATOR_E84Create(int bPassive)
{
    E84 *p = (E84 *)calloc(1, sizeof(E84));
    static const int pDefaults[TIME_COUNT] = { 2000, 2000, 2000, 2000, 2000, 2000, 1000, 1000, 1000, 10000, 5000 };
    (void)bPassive;
    pthread_mutex_init(&p->lock, NULL);
    pthread_cond_init(&p->exited, NULL);
    memcpy(p->pTimeMs, pDefaults, sizeof(pDefaults));
    p->nState = STATE_IDLE;
    p->nHaveCarrierMode = 1;
    p->nEmergencyStopMode = 1;
    return p;
}

void NORDATOR_E84Release(void *pHandle)
{
    E84 *p = (E84 *)pHandle;
    pthread_mutex_lock(&p->lock);
    EndRun(p);
    pthread_mutex_unlock(&p->lock);
    pthread_cond_destroy(&p->exited);
    pthread_mutex_destroy(&p->lock);
    free(p);
}

/* Writes one int of the object under its lock. */
static void Put(void *pHandle, int *pField, int nValue)
{
    E84 *p = (E84 *)pHandle;
    pthread_mutex_lock(&p->lock);
    *pField = nValue;
    pthread_mutex_unlock(&p->lock);
}

void NORDATOR_E84Init(void *pHandle, const char *pServerAddr, int nPort, CResultByC *pRC)
{
    E84 *p = (E84 *)pHandle;
    struct in_addr address;
    if (pServerAddr == NULL || inet_pton(AF_INET, pServerAddr, &address) != 1)
    {
        Error(pRC, 1, "invalid address: %s", pServerAddr ? pServerAddr : "(null)");
        return;
    }
    if (nPort <= 0 || nPort >= 65536)
    {
        Error(pRC, 1, "invalid port: %d", nPort);
        return;
    }
    Put(p, &p->bConnected, 1);
    Ok(pRC);
}

#define TIME(NAME) &((E84 *)pHandle)->pTimeMs[NAME]

void NORDATOR_E84SetTP1(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TP1), nTimeMs); }
void NORDATOR_E84SetTP2(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TP2), nTimeMs); }
void NORDATOR_E84SetTP3(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TP3), nTimeMs); }
void NORDATOR_E84SetTP4(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TP4), nTimeMs); }
void NORDATOR_E84SetTP5(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TP5), nTimeMs); }
void NORDATOR_E84SetTP6(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TP6), nTimeMs); }
void NORDATOR_E84SetTA1(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TA1), nTimeMs); }
void NORDATOR_E84SetTA2(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TA2), nTimeMs); }
void NORDATOR_E84SetTA3(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TA3), nTimeMs); }
void NORDATOR_E84SetTD0(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TD0), nTimeMs); }
void NORDATOR_E84SetTD1(void *pHandle, int nTimeMs) { Put(pHandle, TIME(TD1), nTimeMs); }

static void Start(void *pHandle, int bLoad, CResultByC *pRC)
{
    E84 *p = (E84 *)pHandle;
    pthread_t thread;
    pthread_mutex_lock(&p->lock);
    if (!p->bConnected)
    {
        Error(pRC, 2, "not connected: call Init first");
    }
    else if (p->nAccessMode != 1)
    {
        Error(pRC, 3, "access mode is Manual");
    }
    else if (p->nState != STATE_IDLE)
    {
        Error(pRC, 4, "not idle: state %d", p->nState);
    }
    else
    {
        Run *r = (Run *)calloc(1, sizeof(Run));
        r->p = p;
        r->nRun = ++p->nRun;
        r->bLoad = bLoad;
        r->bSimulation = p->bSimulation;
        r->bNeedWaitReady = p->bNeedWaitReady;
        r->nHaveCarrierMode = p->nHaveCarrierMode;
        r->nEmergencyStopMode = p->nEmergencyStopMode;
        memcpy(r->pTimeMs, p->pTimeMs, sizeof(r->pTimeMs));
        p->nState = bLoad ? STATE_LOAD : STATE_UNLOAD;
        p->nThreads++;
        pthread_create(&thread, NULL, Handshake, r);
        pthread_detach(thread);
        Ok(pRC);
    }
    pthread_mutex_unlock(&p->lock);
}

void NORDATOR_E84Load(void *pHandle, CResultByC *pRC) { Start(pHandle, 1, pRC); }
void NORDATOR_E84Unload(void *pHandle, CResultByC *pRC) { Start(pHandle, 0, pRC); }

void NORDATOR_E84StopLoadOrUnload(void *pHandle, CResultByC *pRC)
{
    E84 *p = (E84 *)pHandle;
    pthread_mutex_lock(&p->lock);
    int bWasError = (p->nState == STATE_ERROR);
    int bChanged = 0;
    if (p->nState != STATE_IDLE)
    {
        EndRun(p);
        bChanged = (p->nInput | p->nOutput) != 0;
        p->nInput = 0;
        p->nOutput = 0;
        p->nState = STATE_IDLE;
    }
    ErrorLightCallback pCallback = p->pErrorLight;
    pthread_mutex_unlock(&p->lock);
    if (bChanged)
    {
        Notify(p);
    }
    if (bWasError && pCallback)
    {
        pCallback(p, 0);
    }
    Ok(pRC);
}

void NORDATOR_E84AccessModeChange(void *pHandle, int nMode, CResultByC *pRC)
{
    E84 *p = (E84 *)pHandle;
    pthread_mutex_lock(&p->lock);
    if (p->nState != STATE_IDLE)
    {
        Error(pRC, 4, "not idle: state %d", p->nState);
    }
    else if (nMode != 0 && nMode != 1)
    {
        Error(pRC, 1, "invalid access mode: %d", nMode);
    }
    else
    {
        p->nAccessMode = nMode;
        Ok(pRC);
    }
    pthread_mutex_unlock(&p->lock);
}

void NORDATOR_E84SetNeedWaitReadySignal(void *pHandle, int bNeedWait, CResultByC *pRC)
{
    Put(pHandle, &((E84 *)pHandle)->bNeedWaitReady, bNeedWait != 0);
    Ok(pRC);
}

void NORDATOR_E84SetHaveCarrierSignalMode(void *pHandle, int nMode)
{
    Put(pHandle, &((E84 *)pHandle)->nHaveCarrierMode, nMode);
}

void NORDATOR_E84SetEmergencyStopSignalMode(void *pHandle, int nMode)
{
    Put(pHandle, &((E84 *)pHandle)->nEmergencyStopMode, nMode);
}

/* Reads one int of the object under its lock into *pValue. */
static void Get(void *pHandle, const int *pField, int *pValue, CResultByC *pRC)
{
    E84 *p = (E84 *)pHandle;
    pthread_mutex_lock(&p->lock);
    *pValue = *pField;
    pthread_mutex_unlock(&p->lock);
    Ok(pRC);
}

void NORDATOR_E84GetLoadUnloadState(void *pHandle, int *pState, CResultByC *pRC)
{
    Get(pHandle, &((E84 *)pHandle)->nState, pState, pRC);
}

void NORDATOR_E84GetAccessMode(void *pHandle, int *pMode, CResultByC *pRC)
{
    Get(pHandle, &((E84 *)pHandle)->nAccessMode, pMode, pRC);
}

void NORDATOR_E84GetNeedWaitReadySignal(void *pHandle, int *pNeedWait, CResultByC *pRC)
{
    Get(pHandle, &((E84 *)pHandle)->bNeedWaitReady, pNeedWait, pRC);
}

void NORDATOR_E84SetSimulationMode(void *pHandle, int bSimulationMode, CResultByC *pRC)
{
    Put(pHandle, &((E84 *)pHandle)->bSimulation, bSimulationMode != 0);
    Ok(pRC);
}

void NORDATOR_E84ShowTimingDiagram(void *pHandle, int bShow, CResultByC *pRC)
{
    Put(pHandle, &((E84 *)pHandle)->bShow, bShow != 0);
    Ok(pRC);
}

void NORDATOR_E84SetClient(void *pHandle, void *pClient)
{
    E84 *p = (E84 *)pHandle;
    pthread_mutex_lock(&p->lock);
    p->pClient = pClient;
    pthread_mutex_unlock(&p->lock);
}

void *NORDATOR_E84GetClient(void *pHandle)
{
    E84 *p = (E84 *)pHandle;
    pthread_mutex_lock(&p->lock);
    void *pClient = p->pClient;
    pthread_mutex_unlock(&p->lock);
    return pClient;
}

/* Stores one callback pointer under the object's lock. */
#define SET_CALLBACK(NAME, TYPE, FIELD) \
    void NORDATOR_E84##NAME(void *pHandle, TYPE pCallback) \
    { \
        E84 *p = (E84 *)pHandle; \
        pthread_mutex_lock(&p->lock); \
        p->FIELD = pCallback; \
        pthread_mutex_unlock(&p->lock); \
    }

SET_CALLBACK(SetStatusNotifyCallback, StatusNotifyCallback, pStatus)
SET_CALLBACK(SetLoadPortErrorLightCallback, ErrorLightCallback, pErrorLight)
SET_CALLBACK(SetLoadPortIsHaveCarrierCallback, AskCallback, pIsHaveCarrier)
SET_CALLBACK(SetLoadPortEmergencyStopCallback, AskCallback, pEmergencyStop)
SET_CALLBACK(SetLoadPortWaitReadyCallback, AskCallback, pWaitReady)
SET_CALLBACK(SetTransferIOCallback, TransferIOCallback, pTransferIO)
