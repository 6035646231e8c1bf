/*
 * Declares a record pairing a shortcut's key text with its description. Two items are equal when
 * both strings match.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using FinanceApp.Data;
using Microsoft.Extensions.Logging;
using FinanceApp.Services;

namespace FinanceApp.UI.ViewModels;

public record ShortcutItem(string Keys, string Description);
