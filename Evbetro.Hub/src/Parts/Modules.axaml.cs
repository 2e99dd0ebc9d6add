/*
 * Declares a user control with bindable Title and Items styled properties. Its constructor loads
 * the XAML layout, resolves a logging service from the app's service provider and logs the
 * control's type name, swallowing any failure.
 */
using System;
using System.Collections;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;

namespace Evbetro.Hub.Parts;

public partial class Modules : UserControl
{
	private Services.LoggingService? _loggingService;

	public static readonly StyledProperty<string> TitleProperty =
	AvaloniaProperty.Register<Modules, string>(nameof(Title));

	public static readonly StyledProperty<IEnumerable> ItemsProperty =
	AvaloniaProperty.Register<Modules, IEnumerable>(nameof(Items));

	public string Title
	{
		get => GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	public IEnumerable Items
	{
		get => GetValue(ItemsProperty);
		set => SetValue(ItemsProperty, value);
	}

	public Modules()
	{
		try
		{
			InitializeComponent();
			// If App.ServiceProvider is null, the field stays null and all logging is skipped.
			_loggingService = App.ServiceProvider?.GetRequiredService<Services.LoggingService>();
			_loggingService?.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName);
		}
		catch (Exception ex)
		{
			// Nothing is logged if InitializeComponent threw, because the service was not resolved
			// yet; the inner catch keeps a logging failure from escaping the constructor.
			try { _loggingService?.LogError(MethodBase.GetCurrentMethod().DeclaringType?.FullName ?? "Modules", ex); } catch { }
		}
	}


}
