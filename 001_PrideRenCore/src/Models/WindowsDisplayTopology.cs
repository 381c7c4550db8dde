using PrideRen.Core.Services;

namespace PrideRen.Core.Models;
