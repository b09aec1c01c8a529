namespace CalleVia.Models;
