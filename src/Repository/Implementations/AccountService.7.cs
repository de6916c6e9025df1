using Dapper;
using System.Security.Claims;
using System.Data.SqlClient;
using System.IdentityModel.Tokens.Jwt;
using VC_DataAccessLayer;
using GartaTra.Repository.Abstractions;
using VC_BusinessAccessLayer.ViewModels.Admin;
using VC_BusinessAccessLayer.ViewModels.Main;
using VC_BusinessAccessLayer.Models.Common;
using VC_BusinessAccessLayer.Models.AdminDb;
using VC_BusinessAccessLayer.Models.MainDb;
using VC_BusinessAccessLayer.Models.MasterDb;
using VC_CommonMethod.Model;
using VC_CommonMethod.Common;
using VC_CommonMethod.Repository.Abstractions;
using VC_CommonMethod.ViewModels.VMUser;
using VC_BusinessAccessLayer.Models.Encounter;
using VC_BusinessAccessLayer.ViewModels.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using VC_BusinessAccessLayer.Models.ConfigModel;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Net.Http;
using VC_BusinessAccessLayer.ViewModels.Admin.VMProc;

namespace GartaTra.Repository.Implementations
{
    public partial class AccountService : IAccountService
    {
    }
}
