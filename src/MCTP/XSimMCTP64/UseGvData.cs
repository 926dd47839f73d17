using System;
using Fenvivia;
using System.Runtime.InteropServices;


namespace MCTP
{    
    public class UseGvData
    {
        /// <summary>
        /// Index reads are rejected at this value or above. Negative indices are not checked in
        /// this class.
        /// </summary>
        public const int INDEX_MAX_COUNT = 10000; // Index 的最大數量
        /// <summary>
        /// Limits both the name scan in GvGetBoolByName(string) and the slot check in
        /// GvGetBoolByName(int). A named bool in a slot at or beyond this count is never found by
        /// name.
        /// </summary>
        public const int NAME_MAX_COUNT = 3000; // Name 的最大數量
        /// <summary>
        /// The last slot below INDEX_MAX_COUNT. Other index writers must leave it for position
        /// data.
        /// </summary>
        public const int POSITION_INDEX = 9999;   // 在GV中預留個Index用來紀錄部位
        /// <summary>
        /// 指定變數編號設定GV布林值
        /// </summary>
        /// <param name="iLocation"></param>
        /// <param name="bVal"></param>
        /// <returns>Return TRUE if the function success, otherwise it will return FALSE, and update the Global error code (GlobalErrorCode) with one of the following values:
        ///
        ///Error Name Error Value Description
        ///0    ErrNone    No error
        ///1    ErrIllegalValue    Error 88
        ///Error description
        ///88    The variable number is either a negative number or larger than the limit (10,000)</returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_SetBoolean(
            int iLocation,
            bool bVal
        );

        /// <summary>
        /// 指定變數編號設定GV整數值
        /// </summary>
        /// <param name="iLocation"></param>
        /// <param name="iVal"></param>
        /// <returns>
        /// Return TRUE if the function success, otherwise it will return FALSE, and update the Global error code (GlobalErrorCode) with one of the following values:
        ///Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///1    ErrIllegalValue    Error 88
        ///Error description
        ///88    The variable number is either a negative number or larger than the limit (10,000)
        /// </returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_SetInteger(
            int iLocation, 
            int iVal
            );

        /// <summary>
        /// 指定變數編號設定GV實數值
        /// </summary>
        /// <param name="iLocation"></param>
        /// <param name="fVal"></param>
        /// <returns>
        /// Return TRUE if the function success, otherwise it will return FALSE, and update the Global error code (GlobalErrorCode) with one of the following values:
        ///Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///1    ErrIllegalValue    Error 88
        ///Error description
        ///88    The variable number is either a negative number or larger than the limit (10,000)
        ///</returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_SetFloat(
            int iLocation,  
            float fVal  
            );

        /// <summary>
        /// 指定變數編號設定GV浮點數值
        /// </summary>
        /// <param name="iLocation"></param>
        /// <param name="dValue"></param>
        /// <returns>
        /// Return TRUE if the function success, otherwise it will return FALSE, and update the Global error code (GlobalErrorCode) with one of the following values:
        ///Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///1    ErrIllegalValue    Error 88
        ///Error description
        ///88    The variable number is either a negative number or larger than the limit (10,000)
        /// </returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_SetDouble(
            int iLocation,  
            double dValue   
            );

        /// <summary>
        /// 指定變數編號設定GV字串值
        /// </summary>
        /// <param name="iLocation"></param>
        /// <param name="sVal"></param>
        /// <returns>
        /// Return TRUE if the function success, otherwise it will return FALSE, and update the Global error code (GlobalErrorCode) with one of the following values:
        ///Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///1    ErrIllegalValue    Error 88
        ///Error description
        ///88    The variable number is either a negative number or larger than the limit (10,000)
        /// </returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_SetString(
            int iLocation,
            [MarshalAs(UnmanagedType.LPStr)] string sVal            
            );

        /// <summary>
        /// 依照號碼取出GV布林值
        /// </summary>
        /// <param name="pEL"></param>
        /// <param name="iLocation"></param>
        /// <returns>
        /// Return the Boolean value at the specified location.
        /// Return a FALSE value if the function fails and update the Global error code (GlobalErrorCode) with one of the following values:
        /// Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///1    ErrIllegalValue    Error 88
        ///Error description
        ///88    The variable number is either a negative number or larger than the limit (10,000)
        /// </returns>
        [DllImport("GlobalVariable.dll")]
        public static extern bool GV_GetBoolean(
            ref IEasyLanguageObject pEL,
            int iLocation
            );

        /// <summary>
        /// 依照號碼取出GV整數值
        /// </summary>
        /// <param name="iLocation"></param>
        /// <returns>
        /// Return the integer value at the specified location.
        /// Return a value of 0 if the function fails and update the Global error code (GlobalErrorCode) with one of the following values:
        /// Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///1    ErrIllegalValue    Error 88
        ///Error description
        ///88    The variable number is either a negative number or larger than the limit (10,000)
        /// </returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_GetInteger(
            int iLocation
            );

        /// <summary>
        /// 依照號碼取出GV實數值
        /// </summary>
        /// <param name="iLocation"></param>
        /// <returns>
        /// Return the float value at the specified location.
        /// Return a 0 value if the function fails and update the Global error code (GlobalErrorCode) with one of the following values:
        /// Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///1    ErrIllegalValue    Error 88
        ///Error description
        ///88    The variable number is either a negative number or larger than the limit (10,000)
        /// </returns>
        [DllImport("GlobalVariable.dll")]
        public static extern float GV_GetFloat(
            int iLocation
            );

        /// <summary>
        /// 依照號碼取出GV EasyWord 浮點數值
        /// </summary>
        /// <param name="iLocation"></param>
        /// <returns>
        /// Return the double value at the specified location.
        /// Return a 0 value if the function fails and update the Global error code (GlobalErrorCode) with one of the following values:
        ///Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///1    ErrIllegalValue    Error 88
        ///Error description
        ///88    The variable number is either a negative number or larger than the limit (10,000)
        /// </returns>
        [DllImport("GlobalVariable.dll")]
        public static extern double GV_GetDouble(
            int iLocation
            );

        /// <summary>
        /// 依照號碼取出GV EasyWord 字串
        /// </summary>
        /// <param name="iLocation"></param>
        /// <returns>
        /// Return the string at the specified location.
        /// Return an empty string (by calling StrSet(Result, "");) if the function fails and update the Global error code (GlobalErrorCode) with one of the following values:
        ///Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///1    ErrIllegalValue    Error 88
        ///Error description
        ///88    The variable number is either a negative number or larger than the limit (10,000)
        /// </returns>
        [DllImport("GlobalVariable.dll")]
        public static extern IntPtr GV_GetString(
            int iLocation
            );


        /////////////////////////////////////////////
        /// <summary>
        /// 指定變數名稱設定GV 布林值
        /// </summary>
        /// <param name="sBoolVarName"></param>
        /// <param name="bVal"></param>
        /// <returns>Return the number of the specified variable name. Return (-1) if the function fails to locate the variable.</returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_SetNamedBool(
            [MarshalAs(UnmanagedType.LPStr)] string sBoolVarName,
            bool bVal
            );

        /// <summary>
        /// 指定變數名稱設定GV整數值
        /// </summary>
        /// <param name="sIntVarName"></param>
        /// <param name="iVal"></param>
        /// <returns>Return the number of the specified variable name. Return (-1) if the function fails to locate the variable.</returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_SetNamedInt(
            [MarshalAs(UnmanagedType.LPStr)] string sIntVarName,
            int iVal
            );

        /// <summary>
        /// 指定變數名稱設定GV實數值
        /// </summary>
        /// <param name="sFloatVarName"></param>
        /// <param name="fVal"></param>
        /// <returns>Return the number of the specified variable name. Return (-1) if the function fails to locate the variable.</returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_SetNamedFloat(
            [MarshalAs(UnmanagedType.LPStr)] string sFloatVarName,
            float fVal
            );

        /// <summary>
        /// 指定變數名稱設定GV浮點數值
        /// </summary>
        /// <param name="sDoubleVarName"></param>
        /// <param name="dVal"></param>
        /// <returns>Return the number of the specified variable name. Return (-1) if the function fails to locate the variable.</returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_SetNamedDouble(
            [MarshalAs(UnmanagedType.LPStr)] string sDoubleVarName,
            double dVal
            );

        /// <summary>
        /// 指定變數名稱設定GV字串
        /// </summary>
        /// <param name="sStringVarName"></param>
        /// <param name="sVal"></param>
        /// <returns>Return the number of the specified variable name. Return (-1) if the function fails to locate the variable.</returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_SetNamedString(
            [MarshalAs(UnmanagedType.LPStr)] string sStringVarName,
            [MarshalAs(UnmanagedType.LPStr)] string sVal
            );

        /// <summary>
        /// 重設布林名稱變數
        /// </summary>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_ResetAllNmdBools();
       
        /// <summary>
        /// 重設整數名稱變數
        /// </summary>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_ResetAllNmdInts();
        
        /// <summary>
        /// 重設實數名稱變數
        /// </summary>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_ResetAllNmdFlts();
        
        /// <summary>
        /// 重設浮點數名稱變數
        /// </summary>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_ResetAllNmdDbls();
        
        /// <summary>
        /// 重設字串名稱變數
        /// </summary>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_ResetAllNmdStrs();


        /// <summary>
        ///  指定變數名稱取得 GV 布林值
        /// </summary>
        /// <param name="pEL"></param>
        /// <param name="sBoolVarName"></param>
        /// <returns>Return the Boolean value at the specified location.
        /// Return a FALSE value if the function fails and update the Global error code (GlobalErrorCode) with one of the following values:
        ///Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///73    GvErrNameNotFound    Error 73
        ///Error description
        ///73    The variable name not found
        /// </returns>
        [DllImport("GlobalVariable.dll")]
        public static extern bool GV_GetNamedBool(
            ref IEasyLanguageObject pEL,
            [MarshalAs(UnmanagedType.LPStr)] string sBoolVarName
            );

        /// <summary>
        ///  指定變數名稱取得 GV 布林值(用索引取值)
        /// </summary>
        /// <param name="pEL"></param>
        /// <param name="iBoolVarNum"></param>
        /// <returns>Return the Boolean value at the specified location.
        /// Return a FALSE value if the function fails and update the Global error code (GlobalErrorCode) with one of the following values:
        ///Error Name    Error Value    Description
        ///0    ErrNone    No error
        ///73    GvErrNameNotFound    Error 73
        ///Error description
        ///73    The variable name not found
        /// </returns>
        [DllImport("GlobalVariable.dll")]
        public static extern bool GV_GetNamedBoolByNum(
            ref IEasyLanguageObject pEL,
            int iBoolVarNum
            );

        /// <summary>
        /// 指定變數名稱取得整數值
        /// </summary>
        /// <param name="sIntVarName"></param>
        /// <param name="iErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_GetNamedInt(
            [MarshalAs(UnmanagedType.LPStr)] string sIntVarName,
            int iErrorCode
            );

        /// <summary>
        /// 指定變數名稱取得整數值(用索引取值)
        /// </summary>
        /// <param name="iIntVarNum"></param>
        /// <param name="iErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern int GV_GetNamedIntByNum(
            int iIntVarNum,
            int iErrorCode
            );

        /// <summary>
        /// 指定變數名稱取得實數值
        /// </summary>
        /// <param name="sFloatVarName"></param>
        /// <param name="fErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern float GV_GetNamedFloat(
            [MarshalAs(UnmanagedType.LPStr)] string sFloatVarName,
            float fErrorCode
            );

        /// <summary>
        /// 指定變數名稱取得實數值(用索引取值)
        /// </summary>
        /// <param name="iFloatVarNum"></param>
        /// <param name="fErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern float GV_GetNamedFltByNum(
            int iFloatVarNum,
            float fErrorCode
            );

        /// <summary>
        /// 指定變數名稱取得浮點數值
        /// </summary>
        /// <param name="sDoubleVarName"></param>
        /// <param name="dErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern double GV_GetNamedDouble(
            [MarshalAs(UnmanagedType.LPStr)] string sDoubleVarName,
            double dErrorCode
            );

        /// <summary>
        /// 指定變數名稱取得浮點數值(用索引取值)
        /// </summary>
        /// <param name="iDblVarNum"></param>
        /// <param name="dErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern double GV_GetNamedDblByNum(
            int iDblVarNum,
            double dErrorCode
            );

        /// <summary>
        /// 指定變數名稱取得字串值
        /// </summary>
        /// <param name="sStringVarName"></param>
        /// <param name="sErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern IntPtr GV_GetNamedString(
            [MarshalAs(UnmanagedType.LPStr)] string sStringVarName,
            [MarshalAs(UnmanagedType.LPStr)] string sErrorCode
            );

        /// <summary>
        /// 指定變數名稱取得字串值(用索引取值)
        /// </summary>
        /// <param name="iStrVarNum"></param>
        /// <param name="sErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern IntPtr GV_GetNamedStrByNum(
            int iStrVarNum,
            [MarshalAs(UnmanagedType.LPStr)] string sErrorCode
            );

        /// <summary>
        /// 用索引取得布林值的名稱
        /// </summary>
        /// <param name="iBoolVarNum"></param>
        /// <param name="sErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern IntPtr GV_GetBoolNameByNum(
            int iBoolVarNum,
            [MarshalAs(UnmanagedType.LPStr)] string sErrorCode
            );

        /// <summary>
        /// 用索引取得Int的名稱
        /// </summary>
        /// <param name="iIntVarNum"></param>
        /// <param name="sErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern IntPtr GV_GetIntNameByNum(
            int iIntVarNum,
            [MarshalAs(UnmanagedType.LPStr)] string sErrorCode
            );

        /// <summary>
        /// 用索引取得float的名稱
        /// </summary>
        /// <param name="iFloatVarNum"></param>
        /// <param name="sErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern IntPtr GV_GetFltNameByNum(
            int iFloatVarNum,
            [MarshalAs(UnmanagedType.LPStr)] string sErrorCode
            );

        /// <summary>
        /// 用索引取得Double的名稱
        /// </summary>
        /// <param name="iDblVarNum"></param>
        /// <param name="sErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern IntPtr GV_GetDblNameByNum(
            int iDblVarNum,
            [MarshalAs(UnmanagedType.LPStr)] string sErrorCode
            );

        /// <summary>
        /// 用索引取得String的名稱
        /// </summary>
        /// <param name="iStrVarNum"></param>
        /// <param name="sErrorCode"></param>
        /// <returns></returns>
        [DllImport("GlobalVariable.dll")]
        public static extern IntPtr GV_GetStrNameByNum(
            int iStrVarNum,
            [MarshalAs(UnmanagedType.LPStr)] string sErrorCode
            );


        #region 套件,依照號碼給予資料~Index

        /// <summary>
        /// 設定GV的布林值
        /// </summary>
        /// <param name="iIndex"></param>
        /// <param name="bVal"></param>
        /// <returns></returns>
        public static int GvSetBool(int iIndex, bool bVal)
        {
            // Passes the index straight to the DLL with no range check and returns its result
            // unchanged. The bool is marshalled as a 4-byte Win32 BOOL by default.
            return GV_SetBoolean(iIndex, bVal);
        }

        /// <summary>
        ///  設定GV的整數值
        /// </summary>
        /// <param name="iIndex"></param>
        /// <param name="iVal"></param>
        /// <returns></returns>
        public static int GvSetInt(int iIndex, int iVal)
        {
            return GV_SetInteger(iIndex, iVal);
        }

        /// <summary>
        /// 設定GV的實數值
        /// </summary>
        /// <param name="iIndex"></param>
        /// <param name="fVal"></param>
        /// <returns></returns>
        public static int GvSetFloat(int iIndex, float fVal)
        {
            return GV_SetFloat(iIndex, fVal);
        }

        /// <summary>
        /// 設定GV的浮點數值
        /// </summary>
        /// <param name="iIndex"></param>
        /// <param name="dVal"></param>
        /// <returns></returns>
        public static int GvSetDouble(int iIndex, double dVal)
        {
            return GV_SetDouble(iIndex, dVal);
        }

        /// <summary>
        /// 設定GV的字串值
        /// </summary>
        /// <param name="iIndex"></param>
        /// <param name="sVal"></param>
        /// <returns></returns>
        public static int GvSetString(int iIndex, string sVal)
        {
            // LPStr marshals through the ANSI code page, so characters outside it may be replaced.
            return GV_SetString(iIndex, sVal);
        }

        /// <summary>
        /// 依照號碼取出GV布林值
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static bool GvGetBool(int iIndex)
        {            
            try
            {
                // Only the upper bound is checked; a negative index still reaches the DLL.
                if (iIndex >= INDEX_MAX_COUNT)
                    return false;
                // The DLL receives a reference to a null pEL.
                IEasyLanguageObject pEL = null;
                return GV_GetBoolean(ref pEL, iIndex);                
            }
            catch
            {
                // Any exception, including a missing DLL or entry point, reads as false, the same
                // as a stored false.
                return false;
            }
        }

        /// <summary>
        /// 依照號碼取出GV整數值
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static int GvGetInt(int iIndex)
        {
            // There is no try/catch here, so a missing DLL or entry point throws to the caller,
            // unlike in GvGetBool.
            return GV_GetInteger(iIndex);
        }

        /// <summary>
        /// 依照號碼取出GV實數值
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static float GvGetFloat(int iIndex)
        {
            return GV_GetFloat(iIndex);
        }

        /// <summary>
        /// 依照號碼取出GV浮點數值
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static double GvGetDouble(int iIndex)
        {
            return GV_GetDouble(iIndex);
        }

        /// <summary>
        /// 依照號碼取出GV字串
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static string GvGetString(int iIndex)
        {
            // The extern returns IntPtr rather than string, so the marshaller does not try to free
            // the DLL's buffer. PtrToStringAnsi copies it out and returns null for IntPtr.Zero.
            return Marshal.PtrToStringAnsi(GV_GetString(iIndex));
        }
        #endregion

        #region 套件,依照名稱給予資料
        /// <summary>
        /// 依照名稱設定GV布林值
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="bVal"></param>
        /// <returns></returns>
        public static int GvSetBoolByName(string strKey, bool bVal)
        {
            // Returns the variable's number, or -1 when the DLL cannot locate the name, unchanged.
            return GV_SetNamedBool(strKey, bVal);
        }

        /// <summary>
        /// 依照名稱設定GV整數值
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="iVal"></param>
        /// <returns></returns>
        public static int GvSetIntByName(string strKey, int iVal)
        {
            return GV_SetNamedInt(strKey, iVal);
        }

        /// <summary>
        /// 依照名稱設定GV實數值
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="fVal"></param>
        /// <returns></returns>
        public static int GvSetFloatByName(string strKey, float fVal)
        {
            return GV_SetNamedFloat(strKey, fVal);
        }

        /// <summary>
        /// 依照名稱設定GV浮點數值
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="dVal"></param>
        /// <returns></returns>
        public static int GvSetDoubleByName(string strKey, double dVal)
        {
            return GV_SetNamedDouble(strKey, dVal);
        }

        /// <summary>
        /// 依照名稱設定GV字串值
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="sVal"></param>
        /// <returns></returns>
        public static int GvSetStringByName(string strKey, string sVal)
        {
            return GV_SetNamedString(strKey, sVal);
        }

        /// <summary>
        /// 清空所有Bool值
        /// </summary>
        /// <returns></returns>
        public static int GvResetAllBoolByName()
        {
            // Returns the DLL result unchanged.
            return GV_ResetAllNmdBools();
        }

        /// <summary>
        /// 清空所有int值
        /// </summary>
        /// <returns></returns>
        public static int GvResetAllIntByName()
        {
            return GV_ResetAllNmdInts();
        }

        /// <summary>
        /// 清空所有float值
        /// </summary>
        /// <returns></returns>
        public static int GvResetAllFloatByName()
        {
            return GV_ResetAllNmdFlts();
        }

        /// <summary>
        /// 清空所有double值
        /// </summary>
        /// <returns></returns>
        public static int GvResetAllDoubleByName()
        {
            return GV_ResetAllNmdDbls();
        }

        /// <summary>
        /// 清空所有string值
        /// </summary>
        /// <returns></returns>
        public static int GvResetAllStringByName()
        {
            return GV_ResetAllNmdStrs();
        }

        /// <summary>
        /// 依照名稱取出GV布林值
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static bool GvGetBoolByName(string strKey)
        {
            try
            {
               // The scan makes one native call per slot, up to NAME_MAX_COUNT calls, before the
               // real read.
               string strKeyString="";
                bool bExist = false;
                for (int i=0; i < NAME_MAX_COUNT; i++)
                {
                     strKeyString = Marshal.PtrToStringAnsi(GV_GetBoolNameByNum(i, "GvErrorMessage"));
                    // Comparison is ordinal and case-sensitive.
                    if (strKeyString == strKey)
                    {
                        bExist = true;
                        break;
                    }
                }


                // A name that is not found returns false without reading, so a missing name and a
                // stored false look the same.
                if (bExist)
                {
                    IEasyLanguageObject pEL = null;
                    // This is reached only when the scan found the name within the first
                    // NAME_MAX_COUNT slots.
                    return GV_GetNamedBool(ref pEL, strKey);
                }
                    
                else
                    return false;
            }
            catch
            {
                // An exception from any call in the scan or the read also gives false.
                return false;
            }
        }

        /// <summary>
        /// 依照名稱取出GV布林值(依照Index取值)(此方法存取速度較快)
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static bool GvGetBoolByName(int iIndex)
        {
           
            try
            {
                // Only the upper bound is checked against NAME_MAX_COUNT; a negative slot reaches
                // the DLL.
                if (iIndex >= NAME_MAX_COUNT)
                    return false;
                IEasyLanguageObject pEL = null;
                // Overloads are chosen by argument type, so an int argument is treated as a slot
                // number, never as a name.
                return GV_GetNamedBoolByNum(ref pEL, iIndex);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 依照名稱取出GV整數值
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static int GvGetIntByName(string strKey)
        {
            // -9999 is returned when the name is missing. GetStrategyPosition relies on this
            // value, so a stored -9999 is read as missing.
            return GV_GetNamedInt(strKey,-9999);
        }
       

        /// <summary>
        /// 依照名稱取出GV整數值(依照Index取值)(此方法存取速度較快)
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static int GvGetIntByName(int iIndex)
        {
            // Uses the same -9999 fallback as the name overload.
            return GV_GetNamedIntByNum(iIndex, -9999);
        }

        /// <summary>
        /// 依照名稱取出GV實數值
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static float GvGetFloatByName(string strKey)
        {

            // -9999 is exact in float, so equality checks against it work.
            return GV_GetNamedFloat(strKey, -9999);
        }

        /// <summary>
        /// 依照名稱取出GV實數值(依照Index取值)(此方法存取速度較快)
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static float GvGetFloatByName(int iIndex)
        {
            return GV_GetNamedFltByNum(iIndex, -9999);
        }

        /// <summary>
        /// 依照名稱取出GV浮點數值
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static double GvGetDoubleByName(string strKey)
        {
            // The same -9999 fallback as a double. GetStrategyPosition compares against -9999d
            // exactly.
            return GV_GetNamedDouble(strKey, -9999);
        }

        /// <summary>
        /// 依照名稱取出GV浮點數值(依照Index取值)(此方法存取速度較快)
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static double GvGetDoubleByName(int iIndex)
        {
            return GV_GetNamedDblByNum(iIndex, -9999);
        }

        /// <summary>
        /// 依照名稱取出GV字串
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static string GvGetStringByName(string strKey)
        {
            // "GvErrorMessage" is returned when the name is missing. GetStrategyPosition compares
            // against this literal, so both must match.
            return Marshal.PtrToStringAnsi(GV_GetNamedString(strKey, "GvErrorMessage"));
        }

        /// <summary>
        /// 依照名稱取出GV字串(依照Index取值)(此方法存取速度較快)
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static string GvGetStringByName(int iIndex)
        {
            // A null pointer from the DLL gives null, not the fallback string.
            return Marshal.PtrToStringAnsi(GV_GetNamedStrByNum(iIndex, "GvErrorMessage"));
        }

        /// <summary>
        /// 依照排列方式取出排列為幾號的字串
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static string GvGetBoolKeyByName(int iIndex)
        {

            // The slot order is the DLL's, and these lookups share the "GvErrorMessage" fallback.
            return Marshal.PtrToStringAnsi(GV_GetBoolNameByNum(iIndex, "GvErrorMessage"));
        }

        /// <summary>
        /// 依照排列方式取出排列為幾號的字串
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static string GvGetIntKeyByName(int iIndex)
        {

            return Marshal.PtrToStringAnsi(GV_GetIntNameByNum(iIndex, "GvErrorMessage"));
        }

        /// <summary>
        /// 依照排列方式取出排列為幾號的字串
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static string GvGetFloatKeyByName(int iIndex)
        {

            return Marshal.PtrToStringAnsi(GV_GetFltNameByNum(iIndex, "GvErrorMessage"));
        }

        /// <summary>
        /// 依照排列方式取出排列為幾號的字串
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static string GvGetDoubleKeyByName(int iIndex)
        {

            return Marshal.PtrToStringAnsi(GV_GetDblNameByNum(iIndex, "GvErrorMessage"));
        }

        /// <summary>
        /// 依照排列方式取出排列為幾號的字串
        /// </summary>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public static string GvGetStringKeyByName(int iIndex)
        {

            return Marshal.PtrToStringAnsi(GV_GetStrNameByNum(iIndex, "GvErrorMessage"));
        }
        #endregion

        #region 部位

        /// <summary>
        /// 設定部位
        /// </summary>
        /// <param name="strModule">模組名稱</param>
        /// <param name="strStrategy">策略名稱</param>
        /// <param name="dStrikePrice">進場價位</param>
        /// <param name="iEntryOffset">進場延伸價位</param>
        /// <param name="iExitOffset">出場延伸價位</param>
        /// <param name="iPosition">部位</param>
        public static void SetStrategyPosition(string strModule, string strStrategy, double dStrikePrice, int iEntryOffset, int iExitOffset, int iPosition)
        {
            // Module "M1" writes M1_Strategy, M1_Price, M1_Entry, M1_Exit and M1_Position. These
            // are five separate calls, so a reader in between can see a mix of old and new values.
            GvSetStringByName(strModule + "_Strategy", strStrategy);
            GvSetDoubleByName(strModule + "_Price", dStrikePrice);
            GvSetIntByName(strModule + "_Entry", iEntryOffset);
            GvSetIntByName(strModule + "_Exit", iExitOffset);
            // A position stored as -9999 is later read back as a failure by GetStrategyPosition.
            GvSetIntByName(strModule + "_Position", iPosition);
        }

        /// <summary>
        /// 取得部位
        /// </summary>
        /// <param name="strModule"></param>
        /// <param name="strStrategy"></param>
        /// <param name="dStrikePrice"></param>
        /// <param name="iEntryOffset"></param>
        /// <param name="iExitOffset"></param>
        /// <param name="iPosition"></param>
        /// <returns></returns>
        public static bool GetStrategyPosition(string strModule, ref string strStrategy, ref double dStrikePrice, ref int iEntryOffset, ref int iExitOffset, ref int iPosition)
        {
            //避免GV資料跑掉 讓程式中斷
            try
            {
                // A null string from the DLL throws here, and the catch below turns that into
                // false.
                strStrategy = GvGetStringByName(strModule + "_Strategy").ToString();
                dStrikePrice = GvGetDoubleByName(strModule + "_Price");
                iEntryOffset = GvGetIntByName(strModule + "_Entry");
                iExitOffset = GvGetIntByName(strModule + "_Exit");
                iPosition = GvGetIntByName(strModule + "_Position");
                // If any one value equals its fallback, the whole read fails. The numeric outputs
                // keep whatever was read.
                if ("GvErrorMessage" == strStrategy || -9999d == dStrikePrice || -9999 == iEntryOffset || -9999 == iExitOffset || -9999 == iPosition)
                {
                    // On failure, strStrategy holds diagnostic text, not a strategy name; callers
                    // must check the return value before using it.
                    strStrategy = string.Format("GV資料 strStrategy【{0}】, dStrikePrice【{1}】, iEntryOffset【{2}】, iExitOffset【{3}】, iPosition【{4}】", strStrategy, dStrikePrice, iEntryOffset, iExitOffset, iPosition);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // The exception path zeroes all numeric outputs and puts the message and call
                // stack in strStrategy.
                strStrategy = string.Format("GV 查詢 Exception{0},CallStack{1}", ex.Message, ex.StackTrace); 
                dStrikePrice = 0;
                iEntryOffset = 0;
                iExitOffset = 0;
                iPosition = 0;

                return false;
            }
        }      
        #endregion
    }
}
