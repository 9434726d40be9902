using Bd2DataModels.Models;
using MireVel.Logging;
using MireVel.Models;
using MireVel.Nav;
using MireVel.Rdlc;
using MireVel.Services;
using MireVel.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using CommunityToolkit.Maui.Extensions;
using MireVel.Controls;
using MireVel.Platforms.Android;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks.Dataflow;
using ZXing;
using static Android.Provider.ContactsContract;

namespace MireVel.Pages;

public partial class DocketDetailsPage : ContentPage {

}
