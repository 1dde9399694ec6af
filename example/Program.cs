/*
 * Builds the example host with the framework services, workflows from the Temporal section and
 * ApprovalWorkflow's assembly, and the controllers, and then runs it with UseEase.
 */
using Ease.Framework.Core.Extensions;
using Ease.Framework.Core.Workflows.Examples;
using Ease.Framework.Core.Workflows.Extensions;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddEaseFramework(builder.Configuration);
builder.Services.AddEaseWorkflows(builder.Configuration.GetSection("Temporal"), typeof(ApprovalWorkflow).Assembly);
builder.Services.AddControllers();

var app = builder.Build();
app.UseEase();
app.MapControllers();
app.Run();
