// 替身服务器：把 EvoLink、富贵云端与更新服务器三组路由挂到同一个本机 ASP.NET Core 程序上。
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace FuGuiStubs;

public static class StubServer
{
    public static WebApplication Create(string url, IEnumerable<string> activationCodes, string? updatesFolder)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        EvoLinkStub.Map(app);
        CloudStub.Map(app, activationCodes);
        if (updatesFolder != null) UpdateStub.Map(app, updatesFolder);
        return app;
    }
}
