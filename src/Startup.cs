/*
 * Sets up the API. The constructor reads appsettings.json, and ConfigureServices registers
 * AutoMapper, CORS, MVC and Swagger and binds the Configuration section to options. Configure then
 * builds the request pipeline. The same bound options drive both the controller and the CORS
 * policy.
 */
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.Swagger;
using Sign.Api.Config;
using System;
using System.IO;
using System.Reflection;

namespace Sign.Api
{
    public class Startup
    {
        public Startup(IConfiguration configuration, IHostingEnvironment env)
        {
            Configuration = configuration;

            var configurationBuilder = new ConfigurationBuilder()
                .SetBasePath(env.ContentRootPath)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

            // This replaces the injected configuration, so settings come from appsettings.json
            // alone. A missing file is allowed and leaves the defaults: SignStandard 0,
            // OnlyProtectedCertificate false and no origins.
            Configuration = configurationBuilder.Build();
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Scans the assembly that contains Startup for profiles, which is how
            // CertificateProfile gets registered.
            services.AddAutoMapper(typeof(Startup));
            services.AddCors();
            services.AddMvc(options => options.EnableEndpointRouting = false).SetCompatibilityVersion(CompatibilityVersion.Version_2_1);

            services.Configure<Configuration>(Configuration.GetSection(nameof(Config.Configuration)));

            services.AddSwaggerGen(c =>
            {
                // Tags each operation by the second path segment: "api/SignXml" splits into "api"
                // and "SignXml" and is grouped under "SignXml".
                c.TagActionsBy(api => new[] { api.RelativePath.Split("/")[1] });
                c.SwaggerDoc("v1", new OpenApiInfo
                {
                    Title = "Qualified Sign API",
                    Version = "v1",
                    Contact = new OpenApiContact
                    {
                        Name = "Example Vendor sp. z o.o.",
                        Email = "info@vendor.example",
                        Url = new Uri("https://vendor.example/")
                    },
                    Description = "Web API created for Qualified Sign dll"
                });

                //Set the comments path for the Swagger JSON and UI.
                var xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
                // The XML documentation file is read from the app's base directory and supplies
                // the summaries shown in Swagger.
                c.IncludeXmlComments(xmlPath);
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env, IOptions<Configuration> config)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseSwagger();
            app.UseSwaggerUI(options =>
            {
                options.DocExpansion(Swashbuckle.AspNetCore.SwaggerUI.DocExpansion.None);
                options.SwaggerEndpoint("/swagger/v1/swagger.json", "Qualified Sign API");
            });

            // Only the configured origins are allowed, with credentials, so an empty
            // AllowedOrigins admits no cross-origin callers. CORS comes before UseMvc so that its
            // headers reach controller responses.
            app.UseCors(builder => builder
                .WithOrigins(config.Value.AllowedOrigins)
                .AllowAnyMethod()
                .AllowAnyHeader()
                .AllowCredentials());
            app.UseMvc();
        }
    }
}
