using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using DallaTo;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;
using DallaTo.Views.Diagnostics.Tests;

namespace DallaTo.Views.Diagnostics;

public class TestsPage : PageBase, IComponentConnector
{
	private static string? _pendingTest;

	private static readonly Dictionary<string, string> ControlNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		{ "mouse-hz", "MouseHzTest" },
		{ "cps", "CpsTest" },
		{ "keyboard", "KeyboardTest" },
		{ "gamepad", "GamepadTest" },
		{ "usb", "UsbTest" },
		{ "monitor", "MonitorTest" },
		{ "reaction", "ReactionTest" },
		{ "ufo", "UfoTest" },
		{ "disk", "DiskTest" },
		{ "forlexbench", "ObrorenBenchTest" },
		{ "ping", "PingTest" },
		{ "audio", "AudioTest" },
		{ "mic", "MicTest" },
		{ "camera", "CameraTest" }
	};

	private TestControlBase? _active;

	private string? _activeId;

	private bool _loaded;

	private bool _autoStart;

	internal ScrollViewer HubScroll;

	internal TextBlock CompletedText;

	internal TextBlock RecordsText;

	internal Grid ProgressHost;

	internal StackPanel HubHost;

	internal Grid TestHost;

	internal TextBlock TestTitle;

	internal TextBlock TestSubtitle;

	internal ContentControl TestContent;

	internal Border ResultHost;

	internal TextBlock ResultText;

	private bool _contentLoaded;

	public static void OpenOnNextNavigate(string testId)
	{
		_pendingTest = testId;
	}

	public TestsPage()
	{
		InitializeComponent();
	}

	public override void OnNavigatedTo()
	{
		string value = _pendingTest ?? (_loaded ? null : ParseArgument("--test")) ?? Environment.GetEnvironmentVariable("OBROREN_TEST");
		_pendingTest = null;
		_autoStart = Array.Exists(Environment.GetCommandLineArgs(), (string a) => string.Equals(a, "--auto", StringComparison.OrdinalIgnoreCase)) || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OBROREN_TEST_AUTO"));
		if (!_loaded)
		{
			BuildHub();
			_loaded = true;
		}
		if (!string.IsNullOrEmpty(value))
		{
			OpenTest(value);
		}
		else
		{
			ShowHub();
		}
		RefreshStats();
	}

	public override void OnNavigatedFrom()
	{
		CloseActiveTest(refresh: false);
	}

	private static string? ParseArgument(string name)
	{
		try
		{
			string[] commandLineArgs = Environment.GetCommandLineArgs();
			for (int i = 1; i < commandLineArgs.Length; i++)
			{
				if (string.Equals(commandLineArgs[i], name, StringComparison.OrdinalIgnoreCase) && i + 1 < commandLineArgs.Length)
				{
					return commandLineArgs[i + 1];
				}
			}
		}
		catch
		{
		}
		return null;
	}

	private void BuildHub()
	{
		HubHost.Children.Clear();
		foreach (string group in DiagnosticsCatalog.Groups)
		{
			List<TestDef> list = DiagnosticsCatalog.ByGroup(group);
			if (list.Count != 0)
			{
				HubHost.Children.Add(BuildGroupHeader(group, list.Count));
				WrapPanel wrapPanel = new WrapPanel
				{
					Margin = new Thickness(0.0, 9.0, 0.0, 16.0)
				};
				foreach (TestDef item in list)
				{
					wrapPanel.Children.Add(BuildTestCard(item));
				}
				HubHost.Children.Add(wrapPanel);
			}
		}
	}

	private UIElement BuildGroupHeader(string group, int count)
	{
		Grid grid = new Grid
		{
			Margin = new Thickness(2.0, 4.0, 0.0, 0.0)
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		Border icon = DiagnosticsUi.IconTile(DiagnosticsCatalog.GroupIcon(group), DiagnosticsUi.Br("AccentBrush", Color.FromRgb(124, 92, byte.MaxValue)), new SolidColorBrush(Color.FromArgb(24, byte.MaxValue, byte.MaxValue, byte.MaxValue)), 32.0, 9.0);
		icon.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
		Grid.SetColumn(icon, 0);
		grid.Children.Add(icon);
		TextBlock title = new TextBlock
		{
			Text = DiagnosticsCatalog.GroupTitle(group),
			Style = DiagnosticsUi.Res("H3"),
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(title, 1);
		grid.Children.Add(title);
		TextBlock countText = new TextBlock
		{
			Text = count + ((count == 1) ? " prueba" : " pruebas"),
			Style = DiagnosticsUi.Res("Muted"),
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(countText, 2);
		grid.Children.Add(countText);
		return grid;
	}

	private UIElement BuildTestCard(TestDef def)
	{
		TestRecord best = TestRecordsService.Best(def.Id);
		Border border = new Border
		{
			Style = DiagnosticsUi.Res("CardClickable"),
			Width = 340.0,
			Height = 168.0,
			Margin = new Thickness(0.0, 0.0, 12.0, 12.0),
			Padding = new Thickness(16.0, 14.0, 16.0, 13.0),
			Cursor = Cursors.Hand,
			ToolTip = def.Description
		};
		Grid grid = new Grid();
		grid.RowDefinitions.Add(new RowDefinition
		{
			Height = GridLength.Auto
		});
		grid.RowDefinitions.Add(new RowDefinition
		{
			Height = new GridLength(1.0, GridUnitType.Star)
		});
		grid.RowDefinitions.Add(new RowDefinition
		{
			Height = GridLength.Auto
		});
		Grid header = new Grid();
		header.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		header.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		Border icon = DiagnosticsUi.IconTile(def.Icon, DiagnosticsUi.Br("Accent2Brush", Color.FromRgb(34, 211, 238)), new SolidColorBrush(Color.FromArgb(26, 34, 211, 238)), 38.0, 11.0);
		Grid.SetColumn(icon, 0);
		header.Children.Add(icon);
		UIElement badge;
		if (best != null)
		{
			badge = DiagnosticsUi.Badge("Mejor: " + best.ValueText, DiagnosticsUi.Br("SuccessBrush", Color.FromRgb(52, 211, 153)), DiagnosticsUi.Br("SuccessSoftBrush", Color.FromArgb(31, 52, 211, 153)));
			((Border)badge).HorizontalAlignment = HorizontalAlignment.Right;
		}
		else
		{
			badge = new TextBlock
			{
				Text = "Sin registro",
				Style = DiagnosticsUi.Res("Caption"),
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Right
			};
		}
		Grid.SetColumn(badge, 1);
		((FrameworkElement)badge).HorizontalAlignment = HorizontalAlignment.Right;
		header.Children.Add(badge);
		Grid.SetRow(header, 0);
		grid.Children.Add(header);
		StackPanel stackPanel = new StackPanel
		{
			Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
		};
		stackPanel.Children.Add(new TextBlock
		{
			Text = def.Name,
			Style = DiagnosticsUi.Res("H4"),
			TextWrapping = TextWrapping.Wrap
		});
		TextBlock textBlock = new TextBlock
		{
			Text = def.ShortDesc,
			Style = DiagnosticsUi.Res("Muted"),
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0.0, 4.0, 0.0, 0.0),
			LineHeight = 16.0,
			MaxHeight = 36.0
		};
		stackPanel.Children.Add(textBlock);
		Grid.SetRow(stackPanel, 1);
		grid.Children.Add(stackPanel);
		Grid footer = new Grid
		{
			Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
			VerticalAlignment = VerticalAlignment.Bottom
		};
		footer.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		footer.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		string metric = (string.IsNullOrEmpty(def.Metric) ? "prueba" : def.Metric);
		TextBlock metricText = new TextBlock
		{
			Text = metric + "  ·  " + def.DirectionLabel,
			Style = DiagnosticsUi.Res("Caption"),
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(metricText, 0);
		footer.Children.Add(metricText);
		StackPanel openLink = new StackPanel
		{
			Orientation = System.Windows.Controls.Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center
		};
		openLink.Children.Add(new TextBlock
		{
			Text = "Abrir",
			Style = DiagnosticsUi.Res("Body"),
			FontWeight = FontWeights.SemiBold,
			Foreground = DiagnosticsUi.Br("AccentBrush", Color.FromRgb(124, 92, byte.MaxValue)),
			VerticalAlignment = VerticalAlignment.Center
		});
		System.Windows.Shapes.Path path = DiagnosticsUi.Icon("arrow-right", DiagnosticsUi.Br("AccentBrush", Color.FromRgb(124, 92, byte.MaxValue)), 14.0);
		path.Margin = new Thickness(5.0, 0.0, 0.0, 0.0);
		openLink.Children.Add(path);
		Grid.SetColumn(openLink, 1);
		footer.Children.Add(openLink);
		Grid.SetRow(footer, 2);
		grid.Children.Add(footer);
		border.Child = grid;
		string id = def.Id;
		border.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
		{
			e.Handled = true;
			OpenTest(id);
		};
		return border;
	}

	private void RefreshStats()
	{
		int completed = TestRecordsService.CompletedTestCount();
		int count = DiagnosticsCatalog.Tests.Count;
		CompletedText.Text = completed + " de " + count + " pruebas completadas";
		int records = TestRecordsService.TotalRecords();
		RecordsText.Text = ((records > 0) ? (records + ((records == 1) ? " resultado guardado" : " resultados guardados") + "  ·  " + TestRecordsService.LastPlayedText()) : "Sin records todavia");
		double percent = ((count > 0) ? (completed * 100.0 / count) : 0.0);
		ProgressHost.Children.Clear();
		ProgressHost.Children.Add(DiagnosticsUi.Bar(percent, new SolidColorBrush(Color.FromRgb(124, 92, byte.MaxValue))));
		if (_loaded)
		{
			RefreshCardBadges();
		}
	}

	private void RefreshCardBadges()
	{
		if (TestHost.Visibility == Visibility.Visible)
		{
			return;
		}
		BuildHub();
	}

	private void ClearRecords_Click(object sender, RoutedEventArgs e)
	{
		_ = ClearRecordsAsync();
	}

	private async Task ClearRecordsAsync()
	{
		if (await Ui.ConfirmAsync("Limpiar registros", "Se van a borrar todos los resultados guardados de las pruebas. Esto no afecta a los tweaks ni al sistema.", "Borrar registros", "Cancelar", true))
		{
			TestRecordsService.Clear();
			RefreshStats();
			ToastSuccess("Registros de pruebas borrados.");
		}
	}

	private void ShowHub()
	{
		HubScroll.Visibility = Visibility.Visible;
		TestHost.Visibility = Visibility.Collapsed;
		ResultHost.Visibility = Visibility.Collapsed;
	}

	private void OpenTest(string testId)
	{
		TestDef testDef = DiagnosticsCatalog.Get(testId);
		if (testDef == null)
		{
			return;
		}
		CloseActiveTest(refresh: false);
		TestControlBase testControlBase = CreateControl(testDef.Id);
		HubScroll.Visibility = Visibility.Collapsed;
		TestHost.Visibility = Visibility.Visible;
		ResultHost.Visibility = Visibility.Collapsed;
		TestTitle.Text = testDef.Name;
		TestSubtitle.Text = testDef.Description;
		if (testControlBase == null)
		{
			TestContent.Content = BuildMissingTest(testDef);
			return;
		}
		_active = testControlBase;
		_activeId = testDef.Id;
		testControlBase.Attach(testDef, _autoStart);
		testControlBase.Completed += OnTestCompleted;
		TestContent.Content = testControlBase;
	}

	private static TestControlBase? CreateControl(string testId)
	{
		try
		{
			if (!ControlNames.TryGetValue(testId, out var value))
			{
				return null;
			}
			Type type = Type.GetType("DallaTo.Views.Diagnostics.Tests." + value + ", DallaTo");
			if (type == null)
			{
				Log.Warn("Prueba no encontrada: " + value);
				return null;
			}
			return Activator.CreateInstance(type) as TestControlBase;
		}
		catch (Exception ex)
		{
			Log.Error("Creando prueba " + testId, ex);
			return null;
		}
	}

	private static UIElement BuildMissingTest(TestDef def)
	{
		StackPanel content = new StackPanel
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0.0, 30.0, 0.0, 30.0),
			Children =
			{
				DiagnosticsUi.IconTile(def.Icon, DiagnosticsUi.Br("TextMutedBrush", Color.FromRgb(119, 128, 154)), new SolidColorBrush(Color.FromArgb(24, byte.MaxValue, byte.MaxValue, byte.MaxValue)), 54.0, 16.0)
			}
		};
		TextBlock textBlock = new TextBlock
		{
			Text = "Prueba en preparacion",
			Style = DiagnosticsUi.Res("H3"),
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
		};
		content.Children.Add(textBlock);
		TextBlock hint = new TextBlock
		{
			Text = "Esta prueba todavia no esta disponible en esta build.",
			Style = DiagnosticsUi.Res("Muted"),
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0.0, 5.0, 0.0, 0.0)
		};
		content.Children.Add(hint);
		return DiagnosticsUi.Card(content, 0.0, 24.0);
	}

	private void OnTestCompleted(TestOutcome? outcome)
	{
		if (outcome == null)
		{
			return;
		}
		TestDef testDef = DiagnosticsCatalog.Get(outcome.TestId);
		string name = ((testDef != null) ? testDef.Name : outcome.TestName);
		ResultHost.Visibility = Visibility.Visible;
		ResultHost.Background = (outcome.IsBest ? Ui.ThemeBrush("SuccessSoftBrush", Color.FromArgb(31, 52, 211, 153)) : Ui.ThemeBrush("AccentSoftBrush", Color.FromArgb(36, 124, 92, byte.MaxValue)));
		ResultText.Text = "Resultado de " + name + ":  " + outcome.ValueText + (outcome.IsBest ? "   ·   Nuevo record personal!" : "   ·   Guardado en tu historial.");
		if (outcome.IsBest)
		{
			ToastSuccess("Nuevo record en " + name + ": " + outcome.ValueText);
		}
		else
		{
			Toast("Resultado guardado: " + name + " · " + outcome.ValueText, "success");
		}
		try
		{
			RefreshStats();
		}
		catch
		{
		}
	}

	private void Back_Click(object sender, RoutedEventArgs e)
	{
		CloseActiveTest(refresh: false);
		ShowHub();
		RefreshStats();
	}

	private void CloseActiveTest(bool refresh)
	{
		if (_active != null)
		{
			try
			{
				_active.StopAll();
				_active.Completed -= OnTestCompleted;
			}
			catch (Exception ex)
			{
				Log.Warn("Cerrando prueba " + _activeId + ": " + ex.Message);
			}
			_active = null;
			_activeId = null;
			TestContent.Content = null;
			ResultHost.Visibility = Visibility.Collapsed;
			if (refresh)
			{
				RefreshStats();
			}
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Uri resourceLocator = new Uri("/DallaTo;V1.0.0.0;component/views/diagnostics/testspage.xaml", UriKind.Relative);
			Application.LoadComponent(this, resourceLocator);
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	internal Delegate _CreateDelegate(Type delegateType, string handler)
	{
		return Delegate.CreateDelegate(delegateType, this, handler);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	void IComponentConnector.Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
		case 1:
			HubScroll = (ScrollViewer)target;
			break;
		case 2:
			CompletedText = (TextBlock)target;
			break;
		case 3:
			RecordsText = (TextBlock)target;
			break;
		case 4:
			ProgressHost = (Grid)target;
			break;
		case 5:
			((Button)target).Click += ClearRecords_Click;
			break;
		case 6:
			HubHost = (StackPanel)target;
			break;
		case 7:
			TestHost = (Grid)target;
			break;
		case 8:
			((Button)target).Click += Back_Click;
			break;
		case 9:
			TestTitle = (TextBlock)target;
			break;
		case 10:
			TestSubtitle = (TextBlock)target;
			break;
		case 11:
			TestContent = (ContentControl)target;
			break;
		case 12:
			ResultHost = (Border)target;
			break;
		case 13:
			ResultText = (TextBlock)target;
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}
