using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valtero.Theme.ApplicationExperience;

		/// <summary>Native macOS menu definitions for Finanzmanager.</summary>
		/// <remarks>
		/// The window menu carries every heading except the first one, in the listed order.
		/// </remarks>
		public static class FinancialManagerNativeMenus
		{
				/// <summary>The complete visual top-level menu order.</summary>
				public static readonly IReadOnlyList<string> MenuHeadings =
				[
						"Finanzmanager",
						"Datei",
						"Bearbeiten",
						"Ansicht",
						"Fenster",
						"Hilfe"
				];

			/// <summary>Creates the app-global menu.</summary>
			public static NativeMenu CreateApplicationMenu()
			=> new();

			/// <summary>Creates the foreground window menu without cloning the app menu.</summary>
			public static NativeMenu CreateWindowMenu()
			{
				var menu = new NativeMenu();
				// Skip(1) leaves out "Finanzmanager", which names the application itself; the
				// window gets the other five headings in listed order.
				foreach (var heading in MenuHeadings.Skip(1))
				{
						// Each heading gets its own new empty submenu, so no NativeMenu instance
						// is shared between items.
						menu.Add(new NativeMenuItem(heading) { Menu = new NativeMenu() });
				}
				return menu;
			}

		/// <summary>Names the application and assigns the app-global menu.</summary>
		public static void AttachTo(Application application)
		{
				ArgumentNullException.ThrowIfNull(application);
				// This matches the first entry of MenuHeadings.
				application.Name = "Finanzmanager";
				NativeMenu.SetMenu(application, CreateApplicationMenu());
		}

		/// <summary>Assigns the window menu.</summary>
		public static void AttachTo(Window window)
		{
				ArgumentNullException.ThrowIfNull(window);
				// A new menu is built per call, so windows never share one.
				NativeMenu.SetMenu(window, CreateWindowMenu());
		}
}
