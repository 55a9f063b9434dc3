using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics.Tests;

public class AudioTest : TestControlBase, IComponentConnector
{
	internal ContentControl InstructionsHost;

	internal Button ConfirmBtn;

	internal TextBlock StatusText;

	private bool _contentLoaded;

	public AudioTest()
	{
		InitializeComponent();
	}

	protected override void OnTestLoaded()
	{
		ShowInstructions(InstructionsHost);
		if (AutoStart)
		{
			System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(700.0)
			};
			dispatcherTimer.Tick += delegate
			{
				dispatcherTimer.Stop();
				Stereo_Click(null, null);
			};
			dispatcherTimer.Start();
		}
	}

	private void Left_Click(object sender, RoutedEventArgs e)
	{
		AudioToneService.PlayLeft();
		StatusText.Text = "Reproduciendo tono de 1 kHz SOLO en el canal izquierdo.";
	}

	private void Right_Click(object sender, RoutedEventArgs e)
	{
		AudioToneService.PlayRight();
		StatusText.Text = "Reproduciendo tono de 1 kHz SOLO en el canal derecho.";
	}

	private void Stereo_Click(object sender, RoutedEventArgs e)
	{
		AudioToneService.PlayStereo();
		StatusText.Text = "Reproduciendo tono estereo de 440 Hz en ambos canales.";
	}

	private void High_Click(object sender, RoutedEventArgs e)
	{
		AudioToneService.PlayHighPitch();
		StatusText.Text = "Reproduciendo tono agudo de 8 kHz. Deberia escucharse claro y sin distorsion.";
	}

	private void Low_Click(object sender, RoutedEventArgs e)
	{
		AudioToneService.PlayLowPitch();
		StatusText.Text = "Reproduciendo tono grave de 80 Hz. Deberia sentirse parejo.";
	}

	private void Sweep_Click(object sender, RoutedEventArgs e)
	{
		AudioToneService.PlaySweep();
		StatusText.Text = "Reproduciendo barrido de 100 Hz a 15 kHz durante 3 segundos.";
	}

	private void Stop_Click(object sender, RoutedEventArgs e)
	{
		AudioToneService.Stop();
		StatusText.Text = "Audio detenido.";
	}

	private void Settings_Click(object sender, RoutedEventArgs e)
	{
		if (AudioToneService.OpenSoundSettings())
		{
			StatusText.Text = "Abriendo la configuracion de sonido de Windows...";
		}
		else
		{
			StatusText.Text = "No se pudo abrir la configuracion de sonido.";
		}
	}

	private void Confirm_Click(object sender, RoutedEventArgs e)
	{
		AudioToneService.Stop();
		ReportResult("Audio confirmado", 100.0, "Canales izquierdo/derecho, graves, agudos y barrido verificados por el usuario");
		StatusText.Text = "Resultado guardado: audio confirmado por el usuario.";
	}

	public override void StopAll()
	{
		try
		{
			AudioToneService.Stop();
		}
		catch
		{
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Uri resourceLocator = new Uri("/DallaTo;V1.0.0.0;component/views/diagnostics/tests/audiotest.xaml", UriKind.Relative);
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
			InstructionsHost = (ContentControl)target;
			break;
		case 2:
			((Button)target).Click += Left_Click;
			break;
		case 3:
			((Button)target).Click += Right_Click;
			break;
		case 4:
			((Button)target).Click += Stereo_Click;
			break;
		case 5:
			((Button)target).Click += High_Click;
			break;
		case 6:
			((Button)target).Click += Low_Click;
			break;
		case 7:
			((Button)target).Click += Sweep_Click;
			break;
		case 8:
			((Button)target).Click += Stop_Click;
			break;
		case 9:
			((Button)target).Click += Settings_Click;
			break;
		case 10:
			ConfirmBtn = (Button)target;
			ConfirmBtn.Click += Confirm_Click;
			break;
		case 11:
			StatusText = (TextBlock)target;
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}
