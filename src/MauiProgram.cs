/*
 * Builds the MAUI app and fills its dependency-injection container with singletons: a serial
 * transport, audio output and input, received-audio playback, a logbook store, the radio, its
 * audio stream, the shell and the pages. Each is created at most once and shared, so every page
 * resolved from the container works with the same radio and audio objects.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;

namespace qrvCAT
{
	public static class MauiProgram
	{
		public static MauiApp CreateMauiApp()
		{
			var builder = MauiApp.CreateBuilder();
			builder
				.UseMauiApp<App>();

			// Register services
			// Transport
			builder.Services.AddSingleton<qrvCAT.Radio.ICatTransport, qrvCAT.Radio.SerialCatTransport>();
		// Audio — radio RX and local microphone capture
#if WINDOWS
		builder.Services.AddSingleton<qrvCAT.Audio.IAudioOutput, qrvCAT.Audio.WindowsCatAudioOutput>();
		builder.Services.AddSingleton<qrvCAT.Audio.IAudioInput, qrvCAT.Audio.WindowsCatAudioInput>();
#elif ANDROID
		builder.Services.AddSingleton<qrvCAT.Audio.IAudioOutput, qrvCAT.Audio.AndroidCatAudioOutput>();
		builder.Services.AddSingleton<qrvCAT.Audio.IAudioInput, qrvCAT.Audio.NullAudioInput>();
#else
		builder.Services.AddSingleton<qrvCAT.Audio.IAudioOutput, qrvCAT.Audio.NullAudioOutput>();
		builder.Services.AddSingleton<qrvCAT.Audio.IAudioInput, qrvCAT.Audio.NullAudioInput>();
#endif
		// A factory is used so that the saved audio preferences are read once, when this singleton
		// is first resolved; without saved values it starts enabled on device index 0.
		builder.Services.AddSingleton<qrvCAT.Audio.RxAudioPlayback>(sp =>
			new qrvCAT.Audio.RxAudioPlayback(
				sp.GetRequiredService<qrvCAT.Radio.ICatTransport>(),
				sp.GetRequiredService<qrvCAT.Audio.IAudioOutput>(),
				Microsoft.Maui.Storage.Preferences.Default.Get("AudioOutputEnabled", true),
				Microsoft.Maui.Storage.Preferences.Default.Get("AudioOutputDeviceIndex", 0)));
		// Unlike the other registrations, this instance is built immediately during startup,
		// rooted in the app data directory.
		builder.Services.AddSingleton<qrvCAT.Logbook.LogbookStore>(
			new qrvCAT.Logbook.LogbookStore(Microsoft.Maui.Storage.FileSystem.AppDataDirectory));
		builder.Services.AddSingleton<qrvCAT.Radio.IRadio, qrvCAT.Radio.TruSdxRadio>();
		builder.Services.AddSingleton<qrvCAT.Radio.TruSdxAudioStream>();
		builder.Services.AddSingleton<AppShell>();
		// Views
		builder.Services.AddSingleton<qrvCAT.Views.RadioPage>();
		builder.Services.AddSingleton<qrvCAT.Views.AnalyzerPage>();
		builder.Services.AddSingleton<qrvCAT.Views.TxAudioPage>();
		builder.Services.AddSingleton<qrvCAT.Views.DiagnosticsPage>();
		builder.Services.AddSingleton<qrvCAT.Views.LogbookPage>();
		builder.Services.AddSingleton<qrvCAT.Views.SettingsPage>();
		builder.Services.AddSingleton<qrvCAT.Views.AboutPage>();
			return builder.Build();
	}
}
}
