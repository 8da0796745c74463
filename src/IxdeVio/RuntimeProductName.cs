/*
 * Sets the running player's visible name to a display name picked from the product name, and only
 * on standalone Windows and macOS players. A boot hook creates a persistent object that carries
 * this component. Its coroutine applies the name six times, half a second apart in real time, and
 * regaining focus applies it again. On Windows it retitles this process's visible top-level
 * windows. On macOS it messages the Objective-C runtime to rename the process, every window and
 * the application menu.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections;
using UnityEngine;

namespace IxdeVio
{
	    public sealed class RuntimeProductName : MonoBehaviour
    {
	        private const string ObjC = "/usr/lib/libobjc.A.dylib";
	        /// <summary>
	        /// Callback for EnumWindows; returning true tells it to continue to the next window.
	        /// </summary>
	        delegate bool WindowVisitor(IntPtr window, IntPtr parameter);
	        [DllImport(ObjC)] static extern IntPtr objc_getClass(string name);
	        [DllImport(ObjC)] static extern IntPtr sel_registerName(string name);
	        /// <summary>
	        /// These declarations all bind objc_msgSend with different managed signatures, so that
	        /// one entry point can return a pointer or a count, or take a pointer, an index or a
	        /// UTF-8 string as its argument.
	        /// </summary>
	        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr obj, IntPtr selector);
	        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendArg(IntPtr obj, IntPtr selector, IntPtr arg);
	        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern ulong Count(IntPtr obj, IntPtr selector);
	        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr At(IntPtr obj, IntPtr selector, ulong index);
	        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr MakeString(IntPtr obj, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
		    [DllImport("user32.dll")] static extern bool EnumWindows(WindowVisitor callback, IntPtr parameter);
		    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
		    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
		    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetWindowText(IntPtr window, string text);

            /// <summary>
            /// A product name containing "Launcher" in any casing, such as "game launcher", gives
            /// the launcher name; any other name gives the plain one.
            /// </summary>
            public static string DisplayName =>
                Application.productName.IndexOf("Launcher", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "PVP4EVER Launcher"
                    : "PVP4EVER";

            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
            static void Boot()
            {
                // Skips the editor, batch mode and every platform other than the two standalone
                // players, so the native calls below never run anywhere else.
                if (Application.isEditor || Application.isBatchMode || (Application.platform != RuntimePlatform.OSXPlayer && Application.platform != RuntimePlatform.WindowsPlayer)) return;
                // DontDestroyOnLoad keeps the component alive across scene loads, so focus events
                // still reach it later.
                var go=new GameObject("Application display name");DontDestroyOnLoad(go);go.AddComponent<RuntimeProductName>();
            }

	        IEnumerator Start()
	        {
                // Six passes at 0.5 s cover about the first three seconds after the first scene
                // loads, and real-time waits ignore timeScale.
                for (int i = 0; i < 6; i++)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    Apply();
                }
            }

            void OnApplicationFocus(bool focused)
            {
                // Only gaining focus reapplies the name; losing focus does nothing.
                if (focused) Apply();
            }

            void Apply()
            {
                // Any exception from the native calls is logged as a warning instead of escaping
                // from Start or the focus callback.
                try
                {
                    if (Application.platform == RuntimePlatform.WindowsPlayer)
                    {
                        uint mine=(uint)Process.GetCurrentProcess().Id;
                        // Renames only windows that are visible and whose owning process id
                        // matches this process, and always returns true so that every window is
                        // visited.
                        EnumWindows((window,unused)=>{uint p;GetWindowThreadProcessId(window,out p);if(p==mine&&IsWindowVisible(window))SetWindowText(window,DisplayName);return true;},IntPtr.Zero);
                    }
                    else if (Application.platform == RuntimePlatform.OSXPlayer)
                    {
                        ApplyMac();
                    }
                }
                catch (Exception caught)
                {
	                UnityEngine.Debug.LogWarning("Display name could not be applied: " + caught.Message);
	            }
            }

            static void ApplyMac()
            {
                // One NSString is built here and reused for the process name, the window titles
                // and the menu titles.
                var value=String(DisplayName);
                SendArg(Send(objc_getClass("NSProcessInfo"),Sel("processInfo")),Sel("setProcessName:"),value);
                var app=Send(objc_getClass("NSApplication"),Sel("sharedApplication"));
                var windows=Send(app,Sel("windows"));var count=Count(windows,Sel("count"));
                // Walks the windows array by index from 0 to count-1, so an empty array skips the
                // loop.
                for(ulong i=0;i<count;i++)SendArg(At(windows,Sel("objectAtIndex:"),i),Sel("setTitle:"),value);
                var menu=Send(app,Sel("mainMenu"));
                // The first top-level item is the one retitled; a missing menu or a menu with no
                // items leaves the menus unchanged.
                if(menu!=IntPtr.Zero&&Count(menu,Sel("numberOfItems"))>0){
                    var item=At(menu,Sel("itemAtIndex:"),0);SendArg(item,Sel("setTitle:"),value);
                    var submenu=Send(item,Sel("submenu"));
                    if(submenu!=IntPtr.Zero){SendArg(submenu,Sel("setTitle:"),value);
                        var n=Count(submenu,Sel("numberOfItems"));
                        for(ulong i=0;i<n;i++){
                            var child=At(submenu,Sel("itemAtIndex:"),i);
                            // Reads each child's title as a C string through UTF8String.
                            string title=Marshal.PtrToStringAnsi(Send(Send(child,Sel("title")),Sel("UTF8String")));
                            // Replaces every occurrence of the product name, so with product name
                            // "Foo" an item "Quit Foo" becomes "Quit PVP4EVER".
                            if(!string.IsNullOrEmpty(title)&&title.Contains(Application.productName))SendArg(child,Sel("setTitle:"),String(title.Replace(Application.productName,DisplayName)));
                        }}
                }
            }

            static IntPtr Sel(string value) => sel_registerName(value);

            /// <summary>
            /// Creates an NSString from the managed text, which is marshalled as UTF-8.
            /// </summary>
            static IntPtr String(string value) =>
                MakeString(objc_getClass("NSString"), Sel("stringWithUTF8String:"), value);
        }
}
